/*
 * Tests RTConsumer against a feed server child process. It covers callback-thread and
 * dispatch-window delivery, queue statistics, filtering of unchanged fields, proxy settings,
 * passcode sign-in and workstation connection. xUnit makes a new instance for each test, so every
 * test gets its own server and disposes it. Updates are pushed with server.Update, and the
 * server's console lines are matched with WaitFor. Tests either pump with DispatchUntil on the
 * test thread or poll with Wait while delivery happens on another thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyveLia.Datafeed;
using CyveLia.Datafeed.Diagnostics;
using Xunit;

namespace CyveLia.Datafeed.Tests
{
    public class ConsumerFeatureTests : IDisposable
    {
        private readonly FeedServerProcess server = new FeedServerProcess();
        public void Dispose() => server.Dispose();

        /// <summary>
        /// Connects as ann, subscribes to one symbol with a handler that records "image" or
        /// "update" plus the fields, and pumps until the image arrives, so got holds exactly one
        /// entry.
        /// </summary>
        private RTConsumer Connected(List<string> got, string symbol = "IBM")
        {
            var c = new RTConsumer { ConnInfo = "ann@" + server.HostPort };
            c.Connect();
            c.Request(new RTRequest("NYSE", symbol), (s, m, r) => got.Add((m.IsUpdate ? "update " : "image ") + string.Join(",", m.Select(f => f.ToString()))));
            FeedServerProcess.DispatchUntil(c.Dispatch, () => got.Count == 1);
            return c;
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about 10 seconds, then asserts, so a timeout fails the
        /// test rather than hanging it.
        /// </summary>
        private static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        [Fact]
        public void NotifyThreadFunctionsAndDispatchWindowDeliver()
        {
            var got = new List<string>();
            var calls = new List<string>();
            using var c = new RTConsumer { ConnInfo = "ann@" + server.HostPort };
            NotifyDelegate first = () => calls.Add("first");
            c.NotifyFunction = first;
            // SetNotifyFunction returns the previous function, here first. The new notify handler
            // dispatches on the notifying thread itself, so the test never pumps, and all shared
            // lists are locked.
            Assert.Same(first, c.SetNotifyFunction(() => { lock (calls) calls.Add("notify"); c.Dispatch(); },
                () => { lock (calls) calls.Add("thread start"); }, () => { lock (calls) calls.Add("thread end"); }));
            c.Connect();
            c.Request(new RTRequest("NYSE", "IBM"), (s, m, r) => { lock (got) got.Add(m.Get(300)); });
            Wait(() => { lock (got) return got.Count == 1; });
            server.Update("NYSE IBM 300=102.00");
            Wait(() => { lock (got) return got.Count == 2; });
            Assert.Equal("102.00", got[1]);
            c.Disconnect();
            Wait(() => { lock (calls) return calls.Contains("thread end"); });
            Assert.Contains("thread start", calls);
            Assert.Contains("notify", calls);
            // first never ran because it was replaced before Connect.
            Assert.DoesNotContain("first", calls);

            // With the notify functions cleared, delivery below depends on the dispatch window.
            c.SetNotifyFunction(null, null, null);
            c.Connect();
            var seen = new List<string>();
            c.Request(new RTRequest("NASDAQ", "MSFT"), (s, m, r) => { lock (seen) seen.Add(m.Get(300)); });
            c.CreateMswinDispatchWindow();
            Wait(() => { lock (seen) return seen.Count == 1; });
            // With the consumer locked, the test waits for the queue to read empty plus 200 ms
            // more, and expects no second callback until Unlock.
            c.Lock();
            server.Update("NASDAQ MSFT 300=420.00");
            Wait(() => c.MessageQueueSize == 0);
            Thread.Sleep(200);
            lock (seen) Assert.Single(seen);
            c.Unlock();
            Wait(() => { lock (seen) return seen.Count == 2; });
            c.DestroyMswinDispatchWindow();
            // A second destroy fails with NotFound.
            Assert.Equal(ErrorCode.NotFound, Assert.Throws<DatafeedException>(() => c.DestroyMswinDispatchWindow()).ErrorCode);
            server.Update("NASDAQ MSFT 300=421.00");
            // With the window gone, the update stays queued (size 1) and no callback runs.
            Wait(() => c.MessageQueueSize == 1);
            lock (seen) Assert.Equal(2, seen.Count);
        }

        [Fact]
        public void QueueStatisticsAreMeasured()
        {
            var got = new List<string>();
            using var c = Connected(got);
            var perf = new ConsumerPerformance(c);
            // Counters are taken after the image, so bytes read is already above zero.
            var before = (perf.MessagesDispatched, perf.UserHandlerCallCount, perf.BytesReadCount);
            Assert.True(before.Item3 > 0);
            server.Update("NYSE IBM 300=1");
            server.Update("NYSE IBM 300=2");
            // Both updates wait undispatched; ClearQueue drops them, so Dispatch delivers nothing
            // and got still holds only the image.
            Wait(() => perf.MessageQueueSize == 2);
            c.ClearQueue();
            Assert.Equal(0ul, perf.MessageQueueSize);
            c.Dispatch();
            Assert.Single(got);
            server.Update("NYSE IBM 300=3");
            FeedServerProcess.DispatchUntil(c.Dispatch, () => got.Count == 2);
            Assert.Equal("update 300: 3", got[1]);
            // Only the third update was dispatched, so the dispatch and handler counts each rise
            // by exactly one.
            Assert.Equal(before.Item1 + 1, perf.MessagesDispatched);
            Assert.Equal(before.Item2 + 1, perf.UserHandlerCallCount);
            Assert.True(perf.BytesReadCount > before.Item3);
            Assert.True(perf.AverageUserHandlerTime >= 0 && perf.AverageMessageAge >= 0);
        }

        [Fact]
        public void UnchangedFieldsAreDroppedOnlyWhenAskedAndProxyIsUsed()
        {
            var got = new List<string>();
            using var c = Connected(got);
            Assert.True(c.SendUnchangedFields);
            server.Update("NYSE IBM 300=101.25 304=900");
            FeedServerProcess.DispatchUntil(c.Dispatch, () => got.Count == 2);
            c.SendUnchangedFields = false;
            server.Update("NYSE IBM 300=101.25 304=901");
            FeedServerProcess.DispatchUntil(c.Dispatch, () => got.Count == 3);
            // The first update comes in full. After the flag is turned off, 300 is still 101.25,
            // so only 304=901 is delivered.
            Assert.Equal(new[] { "update 300: 101.25,304: 900", "update 304: 901" }, got.Skip(1));

            using var viaProxy = new RTConsumer { ConnInfo = "ann@" + server.HostPort };
            // A proxy with host and port is accepted and one with no port is refused. Connecting
            // through port 1 fails with NoConn, and an empty string clears the proxy so a direct
            // connect works.
            Assert.True(viaProxy.SetHttpProxy("http://127.0.0.1:1", "user", "pw"));
            Assert.False(viaProxy.SetHttpProxy("no port"));
            Assert.Equal(ErrorCode.NoConn, Assert.Throws<DatafeedException>(() => viaProxy.Connect()).ErrorCode);
            Assert.True(viaProxy.SetHttpProxy(""));
            viaProxy.Connect();
            Assert.True(viaProxy.IsConnected);
        }

        [Fact]
        public void PasscodeKeyAndCounterSignIn()
        {
            using var c = new RTConsumer();
            c.SetConnInfo(server.HostPort, "ann", "pw");
            c.SetOtpAppId("quote-app");
            c.SetOtpDeviceId("device-1");
            c.RequestPasscode("ann", "SN1");
            // The last word of the server's line is the six-digit passcode.
            var passcode = server.WaitFor("passcode for ann (SN1): ").Split(' ').Last();
            // The server removes a pending passcode on any attempt, so after the wrong one a new
            // passcode must be requested.
            Assert.Equal(ErrorCode.Access, Assert.Throws<DatafeedException>(() => c.GetKeyAndCounter("ann", "SN1", "000000")).ErrorCode);
            c.RequestPasscode("ann", "SN1");
            passcode = server.WaitFor("passcode for ann (SN1): ").Split(' ').Last();
            using var kc = c.GetKeyAndCounter("ann", "SN1", passcode);
            // The server issues the key as 32 hex digits from a 16-byte Guid.
            Assert.Equal(32, kc.Key.Length);

            // "0" plus the counter differs as a string from the issued counter, so the server
            // refuses it even though the number is the same.
            c.SetConnInfo(server.HostPort, "ann", "device-1", kc.Key, "0" + kc.Counter, "");
            Assert.Equal(ErrorCode.Access, Assert.Throws<DatafeedException>(() => c.Connect()).ErrorCode);
            c.SetConnInfo(server.HostPort, "ann", "device-1", kc.Key, kc.Counter, "");
            c.Connect();
            Assert.True(c.IsConnected);
        }

        [Fact]
        public void WorkstationIsReachedThroughItsSetting()
        {
            using var c = new RTConsumer();
            FDF.SetProperty("workstation_host", "");
            Assert.Equal(ErrorCode.NoConn, Assert.Throws<DatafeedException>(() => c.ConnectToWorkstation()).ErrorCode);
            FDF.SetProperty("workstation_host", server.HostPort);
            c.ConnectToWorkstation("ann");
            Assert.Equal(server.HostPort, c.ConnectedHost);
            // The server's log shows that the user passed in reached the login.
            Assert.Equal("login: ann", server.WaitFor("login: "));
            c.Disconnect();
            var up = false;
            c.SetConnectionCtrlCb((connected, m) => up = connected);
            c.ConnectToWorkstationAsync();
            FeedServerProcess.DispatchUntil(c.Dispatch, () => up);
            // The async form was given no user, and the server logged the current OS user name.
            Assert.Equal("login: " + Environment.UserName, server.WaitFor("login: "));
        }
    }
}
