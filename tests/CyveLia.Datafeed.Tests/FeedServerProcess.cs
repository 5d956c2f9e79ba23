/*
 * Runs the feed server as a child dotnet process, loaded with sample.txt, and lets tests send it
 * updates and wait on its output. The output handler pushes each stdout line into a blocking
 * queue, and WaitFor consumes that queue. Each line therefore matches at most once, and lines
 * taken before a match are discarded. The constructor learns the port from the first "listening
 * on" line. DispatchUntil pumps a consumer's dispatch on the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CyveLia.Datafeed.Tests
{
    /// <summary>The feed server stand-in, started on a free loopback port with the sample data.</summary>
    public sealed class FeedServerProcess : IDisposable
    {
        private readonly Process process;
        public readonly BlockingCollection<string> Output = new BlockingCollection<string>();
        public string HostPort { get; }

        public FeedServerProcess()
        {
            var dir = AppContext.BaseDirectory;
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            // Port 0 lets the server pick a free port, which is then read back from its output.
            foreach (var a in new[] { Path.Combine(dir, "FeedServer.dll"), "0", Path.Combine(dir, "sample.txt") }) psi.ArgumentList.Add(a);
            process = Process.Start(psi);
            // The handler runs on another thread, and BlockingCollection hands each line across to
            // the test thread.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Add(e.Data); };
            process.BeginOutputReadLine();
            var first = WaitFor("listening on ");
            HostPort = first.Substring("listening on ".Length).Split(',')[0];
        }

        /// <summary>Types an update line on the server's standard input and waits for it to be sent.</summary>
        public void Update(string line)
        {
            process.StandardInput.WriteLine(line);
            WaitFor("update ");
        }

        public string WaitFor(string prefix)
        {
            // Each take waits up to 20 s, and lines without the prefix are dropped.
            while (Output.TryTake(out var line, TimeSpan.FromSeconds(20)))
                if (line.StartsWith(prefix)) return line;
            throw new TimeoutException("feed server printed no line starting with " + prefix);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }

        /// <summary>Dispatches until the condition holds, for up to ten seconds.</summary>
        public static void DispatchUntil(Action<int> dispatch, Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed < TimeSpan.FromSeconds(10)) dispatch(50);
            Assert.True(done(), "dispatch did not deliver in time");
        }
    }
}
