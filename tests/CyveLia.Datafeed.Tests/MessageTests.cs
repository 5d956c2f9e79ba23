/*
 * Covers the message, record, request, key-counter and field types one behaviour at a time.
 * Messages keep their fields ordered by id, whatever order they were set in. Typed reads parse the
 * stored strings using the type from the field map when one is loaded, and they ignore the current
 * culture. A record built from a message can be changed without touching that message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyveLia.Datafeed;
using Xunit;

namespace CyveLia.Datafeed.Tests
{
    public class MessageTests
    {
        [Fact]
        public void MessageFieldsAreSetAppendedErasedAndReadEveryWay()
        {
            using var msg = new RTMessage();
            Assert.True(msg.IsEmpty);
            Assert.False(msg.IsResponse || msg.IsUpdate || msg.IsComplete || msg.IsClosed || msg.IsError);
            msg.Key = "IBM";
            // SetString replaces an existing id's value, AppendString adds a new id and Erase
            // removes one. Fields end up ordered by id, so index 0 is SEQUENCE (id 2) even though
            // it was added third.
            msg.SetString(RTFieldId.LAST_1, "101.25");
            msg.SetString(10, "IBM");
            msg.AppendString(RTFieldId.SEQUENCE, "7");
            msg.SetString(10, "IBM-US");
            msg.AppendString(400, "gone");
            msg.Erase(400);

            Assert.Equal(3, msg.Count);
            Assert.Equal("IBM-US", msg.Get(10));
            // A missing field reads as an empty string rather than throwing.
            Assert.Equal("", msg.Get(400));
            Assert.False(msg.ContainsField(400));
            Assert.Equal("7", msg.GetByIndex(0, out int fid));
            Assert.Equal(2, fid);
            Assert.Equal("101.25", msg.GetByIndex(2).Value);
            Assert.Equal(new[] { "2: 7", "10: IBM-US", "300: 101.25" }, msg.Select(f => f.ToString()).ToArray());
            // ToString prints the stale and error flags as 0 or 1, then one id=value line per
            // field.
            Assert.Equal("key: IBM stale: 0 error: 0 fields: 3\n  2=7\n  10=IBM-US\n  300=101.25", msg.ToString());

            msg.SetStale(true, "feed down");
            msg.SetError(ErrorCode.NotFound, "no such symbol");
            // The copy carries the fields, stale state and error state, and its message time is
            // about now.
            var copy = new RTMessage(msg);
            Assert.True(copy.IsStale);
            Assert.Equal("feed down", copy.StaleReason);
            Assert.True(copy.IsError);
            Assert.Equal(ErrorCode.NotFound, copy.Error);
            Assert.Equal("no such symbol", copy.ErrorDescription);
            Assert.Equal(3, copy.Count);
            Assert.True((DateTime.Now - copy.MsgTime).Duration() < TimeSpan.FromMinutes(1));

            // Clear drops the fields but keeps the key, while Reset also clears the key and stale
            // state.
            msg.Clear();
            Assert.Equal(0, msg.Count);
            Assert.Equal("IBM", msg.Key);
            msg.Reset();
            Assert.Equal("", msg.Key);
            Assert.False(msg.IsStale);
            Assert.Empty(msg.ToList());

            // An empty value sorts one way against a set one, whichever side compares.
            msg.SetString(300, "");
            msg.SetString(301, "1");
            // Index 0 holds id 300 and index 1 holds id 301, because fields are ordered by id.
            RTFidField empty = msg.GetByIndex(0), set = msg.GetByIndex(1);
            Assert.Equal(-set.CompareTo(empty), empty.CompareTo(set));
        }

        [Fact]
        public void RejectedValuesRaiseDatafeedException()
        {
            using var msg = new RTMessage();
            // Id 0 is rejected with Inval, and appending an existing id gives Exists. An index
            // past the end gives Unknown, and a null field gives Inval.
            Assert.Equal(ErrorCode.Inval, Assert.Throws<DatafeedException>(() => msg.SetString(0, "x")).ErrorCode);
            msg.AppendString(5, "a");
            Assert.Equal(ErrorCode.Exists, Assert.Throws<DatafeedException>(() => msg.AppendString(5, "b")).ErrorCode);
            Assert.Equal(ErrorCode.Unknown, Assert.Throws<DatafeedException>(() => msg.GetByIndex(1, out _)).ErrorCode);
            Assert.Equal(ErrorCode.Inval, Assert.Throws<DatafeedException>(() => msg.SetFidField(null)).ErrorCode);

            using var rec = new RTRecord();
            // RTRecord.Set returns an error code instead of throwing.
            Assert.Equal(ErrorCode.Inval, rec.Set(-1, "x"));
            using var req = new RTRequest("SVC", "IBM");
            // The setter rejects a RequestType value outside the enum.
            Assert.Throws<DatafeedException>(() => req.RequestType = (RequestType)9);
            msg.Dispose();
            // Any access after Dispose throws ObjectDisposedException, and the second Dispose from
            // the using statement is accepted.
            Assert.Throws<ObjectDisposedException>(() => msg.Count);
        }

        [Fact]
        public void TypedValuesFollowTheFieldMapAndItsAbsence()
        {
            RTFieldMap.CreateFromString("2 SEQUENCE 3\n300 LAST_1 4\n101 BID_DATE_1 8\n102 BID_TIME_1 9\n");
            using var msg = new RTMessage();
            msg.SetString(RTFieldId.SEQUENCE, "42");
            msg.SetString(RTFieldId.LAST_1, "101.5");
            msg.SetString(RTFieldId.BID_DATE_1, "20261214");
            msg.SetString(RTFieldId.BID_TIME_1, "093015250");

            // Get<T> returns a nullable: a value when the string parses as T, and null otherwise.
            // For example, "101.5" is not an int, so Get<int> gives null.
            Assert.Equal(42, msg.Get<int>(RTFieldId.SEQUENCE));
            Assert.Equal(42L, msg.Get<long>(RTFieldId.SEQUENCE));
            Assert.Equal(101.5, msg.Get<double>(RTFieldId.LAST_1));
            var culture = CultureInfo.CurrentCulture;
            // Under a comma-decimal culture the dot is still read as the decimal point. The
            // finally block puts the culture back for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal((101.5, 101.5m), (msg.Get<double>(RTFieldId.LAST_1), msg.Get<decimal>(RTFieldId.LAST_1)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Null(msg.Get<int>(RTFieldId.LAST_1));
            Assert.Equal(new DateTime(2026, 12, 14), msg.Get<DateTime>(RTFieldId.BID_DATE_1));
            // The time field "093015250" is read as hours, minutes, seconds and milliseconds,
            // giving 09:30:15.250. Asking a date field for a TimeSpan gives null.
            Assert.Equal(new TimeSpan(0, 9, 30, 15, 250), msg.Get<TimeSpan>(RTFieldId.BID_TIME_1));
            Assert.Null(msg.Get<TimeSpan>(RTFieldId.BID_DATE_1));
            // Reading a time field as DateTime puts that time on today's date.
            var time = msg[RTFieldId.BID_TIME_1].Get<DateTime>().Value;
            Assert.Equal((DateTime.Now.Date, 9, 250), (time.Date, time.Hour, time.Millisecond));
            // A field the message does not hold also reads as null.
            Assert.Null(msg.Get<int>(RTFieldId.ASK_1));

            // Destroy unloads the shared map, while the message keeps its stored strings.
            RTFieldMap.Destroy();
            // With no map, DateTime reads YYYYMMDD and TimeSpan reads a time of day, whatever the field.
            Assert.Null(msg[RTFieldId.BID_TIME_1].Get<DateTime>());
            Assert.Equal(new DateTime(2026, 12, 14), msg.Get<DateTime>(RTFieldId.BID_DATE_1));
            Assert.Null(msg.Get<TimeSpan>(RTFieldId.BID_DATE_1));
            // Integers still parse without a map.
            Assert.Equal(42, msg.Get<int>(RTFieldId.SEQUENCE));
        }

        [Fact]
        public void RecordFromMessageHoldsKeyAndFieldsAndIsUpdated()
        {
            // The object initialiser sets the key and permissions, and the record reports itself
            // permissioned once they are set.
            using var msg = new RTMessage { Key = "MSFT", Permissions = "P1" };
            msg.SetString(2, "1");
            msg.SetString(300, "410.10");
            msg.SetStale(true, "late");
            using var rec = new RTRecord(msg);
            Assert.Equal("MSFT", rec.GetKey());
            Assert.True(rec.IsStale && rec.IsPermissioned);
            Assert.Equal("late", rec.StaleReason);
            Assert.Equal("P1", rec.Permissions);

            // Changing the record leaves the source message at 410.10, so the record holds its own
            // fields.
            Assert.Equal(ErrorCode.NoError, rec.Set(300, "411.00"));
            Assert.Equal(ErrorCode.Inval, rec.Set((RTFidField)null));
            // A new id is added in order, giving three fields with ids 2, 10 and 300.
            Assert.Equal(ErrorCode.NoError, rec.Set(RTFieldId.SYMBOL, "MSFT"));
            Assert.Equal("410.10", msg.Get(300));
            Assert.True(rec.Exists(10));
            Assert.False(rec.Exists(11));
            Assert.Equal(3, rec.Count);
            // Index access and enumeration both yield the fields in id order.
            var viaIndex = Enumerable.Range(0, rec.Count).Select(rec.GetByIdx).ToList();
            var viaEnum = new List<string>();
            foreach (var f in rec) viaEnum.Add(f.Value);
            Assert.Equal(new[] { "1", "MSFT", "411.00" }, viaIndex);
            Assert.Equal(viaIndex, viaEnum);
            Assert.Equal("411.00", rec.GetField(300).Value);
            Assert.Equal("record MSFT stale: 1 fields: 3\n  2=1\n  10=MSFT\n  300=411.00", rec.ToString());
            Assert.Equal(3, new RTRecord(rec).Count);

            // A default record is empty. Its enumerator still works after Dispose once Reset is
            // called, and it restarts at the first field.
            Assert.Empty(new RTRecord());
            using var again = rec.GetEnumerator();
            again.Dispose();
            again.Reset();
            Assert.True(again.MoveNext());
            Assert.Equal("1", again.Current.Value);
        }

        [Fact]
        public void RequestConstructorsReadBack()
        {
            using var plain = new RTRequest("NYSE", "IBM");
            // The two-argument constructor gives a watch request with an unknown symbol type and
            // no extended part.
            Assert.Equal(("NYSE", "IBM", false, RequestType.Watch, SymbolType.Unknown, false),
                (plain.ServiceName, plain.Key, plain.IsSnapshot, plain.RequestType, plain.SymbolType, plain.IsExtendedRequest));
            using var snap = new RTRequest("NYSE", "IBM", true);
            Assert.Equal((true, RequestType.Snap), (snap.IsSnapshot, snap.RequestType));
            // Options or an authentication token mark the request as extended. ToString shows the
            // symbol type as a number and leaves the token out.
            using var full = new RTRequest("NYSE", "US4592001014", false, SymbolType.ISIN, "depth=5", "tok");
            Assert.Equal(("depth=5", "tok", SymbolType.ISIN, true),
                (full.Options, full.AuthenticationToken, full.SymbolType, full.IsExtendedRequest));
            Assert.Equal("service: NYSE key: US4592001014 type: watch snapshot: 0 symbol type: 3 options: depth=5 auth: [excluded]", full.ToString());
            // The copy is independent: changing its key leaves the original's key alone, and
            // setting Snap makes IsSnapshot true.
            using var copy = new RTRequest(full) { Key = "GB0002634946", RequestType = RequestType.Snap };
            Assert.Equal(("US4592001014", "GB0002634946", true), (full.Key, copy.Key, copy.IsSnapshot));
            using var empty = new RTRequest { ServiceName = "X" };
            Assert.Equal(("X", ""), (empty.ServiceName, empty.Key));
        }

        [Fact]
        public void KeyCounterFromStringsAndCopied()
        {
            // The copy outlives its source's Dispose and keeps both strings. Copying a disposed
            // counter, constructing from null, or using the default constructor gives empty
            // strings.
            using var kc = new KeyCounter("k3y", "12");
            using var copy = new KeyCounter(kc);
            kc.Dispose();
            Assert.Equal("Key: k3y\nCounter: 12", copy.ToString());
            Assert.Equal("", new KeyCounter(kc).Key);
            Assert.Equal(("", ""), (new KeyCounter().Key, new KeyCounter(null).Counter));
        }
    }
}
