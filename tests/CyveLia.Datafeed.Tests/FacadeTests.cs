/*
 * Checks the static facade, the shared property table and the process-wide logger. FDF forwards to
 * one default consumer, which RTConsumer.GetDefault returns. A connection, callback or
 * subscription made through either one is therefore visible through the other. Properties and
 * logger settings are static as well, so the logger test restores its level and size limit before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyveLia.Datafeed;
using Xunit;

namespace CyveLia.Datafeed.Tests
{
    public class FacadeTests
    {
        [Fact]
        public void FdfRunsTheDefaultConsumerThatGetDefaultWraps()
        {
            using var server = new FeedServerProcess();
            var events = new List<bool>();
            // Keeps only the up flag. The final assert expects exactly one up event followed by
            // one down event.
            FDF.SetConnectionCtrlCb((up, m) => events.Add(up));
            FDF.ConnInfo = "ann@" + server.HostPort;
            FDF.Connect();
            Assert.True(FDF.IsConnected);
            Assert.Equal(server.HostPort, FDF.ConnectedHost);
            Assert.Equal(new[] { "NYSE", "NASDAQ" }, FDF.Services);

            var got = new List<string>();
            var sub = FDF.Request(new RTRequest("NYSE", "IBM"), (s, m, r) => got.Add(m.Get(300)));
            // Waits for both the image and the up event, since both arrive only by dispatching.
            // Once both are delivered, nothing remains queued.
            FeedServerProcess.DispatchUntil(FDF.Dispatch, () => got.Count == 1 && events.Count == 1);
            Assert.Equal(0ul, FDF.MessageQueueSize);
            Assert.Equal("101.25", got[0]);
            Assert.Equal("IBM", FDF.GetRecord(sub).GetKey());

            // GetDefault returns the same instance on each call, and that instance already has
            // FDF's connection info and connected state.
            var def = RTConsumer.GetDefault();
            Assert.Same(def, RTConsumer.GetDefault());
            Assert.Equal(FDF.ConnInfo, def.ConnInfo);
            Assert.True(def.IsConnected);
            var viaDefault = def.Request(new RTRequest("NASDAQ", "MSFT"), (s, m, r) => got.Add(m.Get(300)));
            FeedServerProcess.DispatchUntil(def.Dispatch, () => got.Count == 2);
            Assert.Equal("410.10", def.GetRecord(viaDefault).Get(300));

            // Cancel removes the record, so GetRecord then throws NotFound. With both
            // subscriptions cancelled, an update dispatched for 200 ms adds nothing to got.
            FDF.Cancel(sub);
            Assert.Equal(ErrorCode.NotFound, Assert.Throws<DatafeedException>(() => FDF.GetRecord(sub)).ErrorCode);
            def.Cancel(viaDefault);
            server.Update("NYSE IBM 300=1");
            FDF.Dispatch(200);
            Assert.Equal(2, got.Count);
            // The down event only lands on the following Dispatch, which makes the event list
            // true, false.
            Assert.Equal(ErrorCode.NoError, FDF.Disconnect());
            FDF.Dispatch();
            Assert.Equal(new[] { true, false }, events);
            Assert.False(def.IsConnected);
            // After Dispose, the default object's ConnInfo is still readable and still matches the
            // facade.
            def.Dispose();
            Assert.Equal(FDF.ConnInfo, def.ConnInfo);
        }

        [Fact]
        public void PropertiesAreSetReadAndLoaded()
        {
            FDF.SetProperty("colour", "blue");
            Assert.Equal("blue", FDF.GetProperty("colour"));
            // With a second argument, GetProperty returns that value when the name is unknown.
            Assert.Equal("none", FDF.GetProperty("no.such.name", "none"));
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "# properties\nsize = large\nshape=round\n");
            // Loading with true adds the file's keys to the existing ones, trims spaces around the
            // equals sign and skips lines starting with '#'. Loading with false replaces the whole
            // table, so colour then reads empty and shape falls back to the given default.
            FDF.LoadProperty(file, true);
            Assert.Equal(("large", "round", "blue"), (FDF.GetProperty("size"), FDF.GetProperty("shape"), FDF.GetProperty("colour")));
            File.WriteAllText(file, "size=small\n");
            FDF.LoadProperty(file, false);
            Assert.Equal(("small", "", "dflt"), (FDF.GetProperty("size"), FDF.GetProperty("colour"), FDF.GetProperty("shape", "dflt")));
            // A missing file throws NotFound and leaves the loaded properties untouched.
            var missing = Assert.Throws<DatafeedException>(() => FDF.LoadProperty(file + ".missing", true));
            Assert.Equal(ErrorCode.NotFound, missing.ErrorCode);
            Assert.Equal("small", FDF.GetProperty("size"));
        }

        [Fact]
        public void LoggerWritesWhatPassesTheLevelAndStartsAnewPastMaxSize()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var log = Path.Combine(dir, "edf.log");
            // OpenFile returns an error code rather than throwing, and a missing directory gives
            // NotFound.
            Assert.Equal(ErrorCode.NotFound, RTLogger.OpenFile(Path.Combine(dir, "missing", "edf.log")));
            // The level is All while opening, so the startup version line becomes the file's first
            // entry.
            RTLogger.Level = LogLevel.All;
            Assert.Equal(ErrorCode.NoError, RTLogger.OpenFile(log));
            // At Warning, Warning and Error pass and Info is dropped. A message logged at None is
            // still written, labelled PANIC, and nothing logged after CloseFile reaches the file.
            RTLogger.Level = LogLevel.Warning;
            Assert.True(RTLogger.TraceWarning && RTLogger.TraceError);
            Assert.False(RTLogger.TraceInfo || RTLogger.TraceVerbose);
            RTLogger.Log(LogLevel.Info, "dropped");
            RTLogger.Log(LogLevel.Warning, "kept warning");
            RTLogger.Log(LogLevel.None, "kept as panic");
            RTLogger.CloseFile();
            RTLogger.Log(LogLevel.Error, "after close");
            var lines = File.ReadAllLines(log);
            Assert.Equal(3, lines.Length);
            // Each line holds a millisecond timestamp, the level, and the caller's file and line,
            // followed by the text.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO RTVersion\.cs:50 \.Net version: EDF Linux32 \.Net Standard \(Wrapper\) 5\.9\.0\.0$", lines[0]);
            Assert.EndsWith(" WARNING FacadeTests.cs:83 kept warning", lines[1]);
            Assert.EndsWith(" PANIC FacadeTests.cs:84 kept as panic", lines[2]);

            // With a 200-byte limit, appending five lines of close to a hundred bytes each
            // overflows the file. The logger starts the file anew, so it ends under 300 bytes,
            // keeps the last line and loses the earlier warning.
            RTLogger.MaxFileSize = 200;
            Assert.Equal(ErrorCode.NoError, RTLogger.OpenFile(log, true));
            for (int i = 0; i < 5; i++) RTLogger.Log(LogLevel.Error, "line " + i + new string('x', 40));
            RTLogger.CloseFile();
            // Restores the static settings changed above before the assertions can fail.
            RTLogger.MaxFileSize = 0;
            RTLogger.Level = LogLevel.All;
            var after = File.ReadAllLines(log);
            Assert.True(new FileInfo(log).Length < 300);
            Assert.EndsWith("line 4" + new string('x', 40), after.Last());
            Assert.DoesNotContain(after, l => l.Contains("kept warning"));
        }
    }
}
