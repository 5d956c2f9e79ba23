/*
 * Runs a real consumer against a feed server child process and checks two things: the connection
 * lifecycle and how subscriptions deliver data. Connection changes and market data reach the test
 * only through callbacks. Those callbacks fire only when the test calls Dispatch, so each check
 * first pumps Dispatch, directly or through Until, and then inspects the lists the callbacks
 * filled. xUnit builds a new instance for each test method, so each test starts its own server and
 * kills it on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyveLia.Datafeed;
using Xunit;

namespace CyveLia.Datafeed.Tests
{
    public class ConsumerTests : IDisposable
    {
        private readonly FeedServerProcess server = new FeedServerProcess();
        public void Dispose() => server.Dispose();

        /// <summary>
        /// Pumps the consumer's Dispatch in 50 ms slices until the condition holds, and fails the
        /// test after about ten seconds.
        /// </summary>
        private static void Until(RTConsumer c, Func<bool> done) => FeedServerProcess.DispatchUntil(c.Dispatch, done);

        [Fact]
        public void ConnectAndDisconnectReportThroughTheControlCallback()
        {
            // MakeConnInfo builds user:password@host:port. A null password drops the colon part,
            // and an empty user yields an empty string whatever else is passed.
            Assert.Equal("ann:pw@127.0.0.1:9", RTConsumer.MakeConnInfo("ann", "pw", "127.0.0.1:9"));
            Assert.Equal("ann@host:9", RTConsumer.MakeConnInfo("ann", null, "host", 9));
            Assert.Equal("", RTConsumer.MakeConnInfo("", "pw", "host", 9));

            using var c = new RTConsumer();
            var events = new List<(bool, ErrorCode, string)>();
            // Records each connection change as (up, error, description), so later asserts can
            // check both order and content.
            c.SetConnectionCtrlCb((up, msg) => events.Add((up, msg.Error, msg.ErrorDescription)));
            c.ConnInfo = RTConsumer.MakeConnInfo("ann", "pw", server.HostPort);
            Assert.Equal("ann:pw@" + server.HostPort, c.ConnInfo);
            Assert.False(c.IsConnected);
            c.Connect();
            Assert.True(c.IsConnected);
            Assert.Equal(server.HostPort, c.ConnectedHost);
            // Connect succeeds synchronously, but its notification is queued, so nothing is
            // recorded until the next Dispatch.
            Assert.Empty(events);
            c.Dispatch();
            Assert.Equal((true, ErrorCode.NoError, ""), events.Single());
            // Disconnect clears IsConnected and ConnectedHost at once, while the down event again
            // waits for Dispatch.
            Assert.Equal(ErrorCode.NoError, c.Disconnect());
            Assert.False(c.IsConnected);
            Assert.Equal("", c.ConnectedHost);
            c.Dispatch();
            Assert.Equal(2, events.Count);
            Assert.False(events[1].Item1);

            // ConnectAsync returns immediately, and the up notification only arrives while Until
            // keeps dispatching.
            c.ConnectAsync();
            Until(c, () => events.Count == 3);
            Assert.True(events[2].Item1 && c.IsConnected);
            c.Disconnect();

            // SetConnInfo takes the host first, then user and password. An empty user makes the
            // server refuse the login.
            c.SetConnInfo(server.HostPort, "", "pw");
            // A synchronous refusal throws with Access. The asynchronous attempt reports the same
            // refusal as a down event, which is queued behind the down event left by the earlier
            // Disconnect.
            var refused = Assert.Throws<DatafeedException>(() => c.Connect());
            Assert.Equal(ErrorCode.Access, refused.ErrorCode);
            c.ConnectAsync();
            Until(c, () => events.Count == 5);
            Assert.Equal((false, ErrorCode.NoError), (events[3].Item1, events[3].Item2));
            Assert.Equal((false, ErrorCode.Access, "login refused: empty user"), events[4]);

            // An unparsable port is rejected with Inval as soon as the property is set, and the
            // exception text must not echo the password.
            var badPort = Assert.Throws<DatafeedException>(() => c.ConnInfo = "ann:s3cret@host:port");
            Assert.Equal(ErrorCode.Inval, badPort.ErrorCode);
            Assert.DoesNotContain("s3cret", badPort.Message);
            c.SetConnInfo(server.HostPort, "token");
            c.Connect();
            Assert.True(c.IsConnected);
            // Changing the connection info while connected keeps the session, so a further Connect
            // fails with Exists. After Disconnect, Connect tries the new address, where nothing
            // listens, and fails with NoConn.
            c.SetConnInfo("127.0.0.1:1", "ann", "pw");
            Assert.Equal(ErrorCode.Exists, Assert.Throws<DatafeedException>(() => c.Connect()).ErrorCode);
            c.Disconnect();
            Assert.Equal(ErrorCode.NoConn, Assert.Throws<DatafeedException>(() => c.Connect()).ErrorCode);

            // A consumer constructed from a directory reads EDF.cfg there: comment lines are
            // skipped and the connection key supplies ConnInfo. A path to a missing file makes the
            // constructor throw.
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "EDF.cfg"), "# settings\nconnection = bob@" + server.HostPort + "\n");
            using (var fromConfig = new RTConsumer(dir))
            {
                Assert.Equal("bob@" + server.HostPort, fromConfig.ConnInfo);
                fromConfig.Connect();
                Assert.True(fromConfig.IsConnected);
            }
            Assert.Throws<DatafeedException>(() => new RTConsumer(Path.Combine(dir, "missing.cfg")));
        }

        [Fact]
        public void SubscriptionsDeliverImagesUpdatesSnapshotsAndErrors()
        {
            using var c = new RTConsumer();
            c.ConnInfo = "ann@" + server.HostPort;
            c.Connect();
            // The array comparison also checks the order in which the server listed its services.
            Assert.Equal(new[] { "NYSE", "NASDAQ" }, c.Services);

            var got = new List<(RTSubscription Sub, string Kind, string Text)>();
            // Classifies every message: errors first, then updates, then closed messages as
            // snapshots, and anything else as an initial image. The text joins the key, the
            // message fields and the record's field 300 as it stands when the callback runs.
            OnMessageDelegate onMsg = (sub, msg, rec) => got.Add((sub,
                msg.IsError ? "error " + msg.Error : msg.IsUpdate ? "update" : msg.IsClosed ? "snap" : "image",
                msg.Key + " " + string.Join(",", msg.Select(f => f.ToString())) + " | " + rec.Get(300)));
            var ibm = c.Request(new RTRequest("NYSE", "IBM"), onMsg);
            var msft = c.Request(new RTRequest("NASDAQ", "MSFT"), onMsg);
            // Both requests share one callback, so the list fills with both initial images, the
            // first request's image first.
            Until(c, () => got.Count == 2);
            Assert.Equal(("image", "IBM 2: 1,10: IBM,100: 101.20,200: 101.30,300: 101.25,304: 500 | 101.25"), (got[0].Kind, got[0].Text));
            Assert.Same(msft, got[1].Sub);
            Assert.True(ibm.IsSubscribed);

            // Update returns once the server reports sending, but the client only sees the data
            // after dispatching. The update carries just two fields, while the record merges them
            // into the six it already held, so field 100 keeps its image value.
            server.Update("NYSE IBM 300=101.40 304=700");
            Until(c, () => got.Count == 3);
            Assert.Equal(("update", "IBM 300: 101.40,304: 700 | 101.40"), (got[2].Kind, got[2].Text));
            using (var rec = c.GetRecord(ibm))
                Assert.Equal(("IBM", "101.40", "101.20", 6), (rec.GetKey(), rec.Get(RTFieldId.LAST_1), rec.Get(100), rec.Count));

            var swapped = new List<string>();
            // UpdateCallback replaces the subscription's callback, so later messages for that
            // symbol reach only the new one and got stays at three.
            c.UpdateCallback(msft, (s, m, r) => swapped.Add(m.Get(300)));
            server.Update("NASDAQ MSFT 300=411.00");
            Until(c, () => swapped.Count == 1);
            Assert.Equal("411.00", swapped[0]);
            Assert.Equal(3, got.Count);

            // After Cancel, updates for that symbol produce no callback. The test waits on the
            // other subscription's later update, which gives the cancelled symbol's update time to
            // arrive first.
            c.Cancel(ibm);
            Assert.False(ibm.IsSubscribed);
            server.Update("NYSE IBM 300=99.00");
            server.Update("NASDAQ MSFT 300=412.00");
            Until(c, () => swapped.Count == 2);
            Assert.Equal(3, got.Count);

            // A snapshot, an unknown symbol and an unknown service each produce exactly one
            // message, in any order, so the results are keyed by subscription.
            var snap = c.Request(new RTRequest("NYSE", "GE", true), onMsg);
            var badSym = c.Request(new RTRequest("NYSE", "NOPE"), onMsg);
            var badSvc = c.Request(new RTRequest("LSE", "VOD"), onMsg);
            Until(c, () => got.Count == 6);
            var bySub = got.Skip(3).ToDictionary(g => g.Sub, g => g.Kind);
            Assert.Equal("snap", bySub[snap]);
            // A snapshot is no longer subscribed after its closed message, yet its record stays
            // readable. A failed request leaves no record, so GetRecord throws NotFound.
            Assert.False(snap.IsSubscribed);
            Assert.Equal("error NotFound", bySub[badSym]);
            Assert.Equal("error NoServ", bySub[badSvc]);
            Assert.Equal(ErrorCode.NotFound, Assert.Throws<DatafeedException>(() => c.GetRecord(badSym)).ErrorCode);
            Assert.Equal("171.08", c.GetRecord(snap).Get(300));
            c.Disconnect();
        }
    }
}
