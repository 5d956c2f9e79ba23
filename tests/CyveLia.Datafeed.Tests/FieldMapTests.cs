/*
 * Exercises the static field map: loading from text, lookup by id and by name, enumeration,
 * appending, and what failures leave behind. Each line gives an id, a name and a numeric type
 * code, and blank or '#' lines are skipped.
 */
using System;
using System.Linq;
using CyveLia.Datafeed;
using Xunit;

namespace CyveLia.Datafeed.Tests
{
    public class FieldMapTests
    {
        [Fact]
        public void FieldMapLoadsLooksUpEnumeratesAndAppends()
        {
            // The codes read back as Integer for 3, String for 2, Price for 4 and Date for 8.
            RTFieldMap.CreateFromString("# small map\n2 SEQUENCE 3\n10 SYMBOL 2\n\n300 LAST_1 4\n");
            Assert.Equal(3u, RTFieldMap.Count);
            Assert.Equal(10, RTFieldMap.GetId("SYMBOL"));
            // Unknown names give id 0, and unknown ids give an empty name or the supplied default.
            Assert.Equal(0, RTFieldMap.GetId("NO_SUCH"));
            Assert.Equal(300, RTFieldMap.GetId("LAST_1", out RTFieldType lastType));
            Assert.Equal(RTFieldType.Price, lastType);
            Assert.Equal("LAST_1", RTFieldMap.GetFieldName(RTFieldId.LAST_1));
            Assert.Equal("", RTFieldMap.GetFieldName(999));
            Assert.Equal("none", RTFieldMap.GetFieldName(999, "none"));
            Assert.Equal(RTFieldType.Integer, RTFieldMap.GetType(2));
            Assert.Equal(RTFieldType.String, RTFieldMap.GetType("SYMBOL"));
            Assert.Equal("10: SYMBOL (String)", RTFieldMap.GetField("SYMBOL").ToString());
            // Enumeration follows the order of the text.
            Assert.Equal(new[] { "SEQUENCE", "SYMBOL", "LAST_1" }, RTFieldMap.Instance.Select(d => d.Name).ToArray());

            // A new id adds an entry, while an existing id is renamed in place. So 2 becomes SEQ
            // and the count only goes from 3 to 4.
            RTFieldMap.AppendString("101 BID_DATE_1 8\n2 SEQ 10\n");
            Assert.Equal(4u, RTFieldMap.Count);
            Assert.Equal(RTFieldType.Date, RTFieldMap.GetFieldByIdx(3).Type);
            Assert.Equal("SEQ", RTFieldMap.GetFieldName(2));
            // GetFieldByIdx is zero-based and throws past Count minus one.
            Assert.Throws<DatafeedException>(() => RTFieldMap.GetFieldByIdx(4));

            // A line without a type fails with Inval and adds nothing, and a missing file fails
            // with NotFound. In both cases the current map is kept.
            var bad = Assert.Throws<DatafeedException>(() => RTFieldMap.AppendString("7 NO_TYPE\n"));
            Assert.Equal(ErrorCode.Inval, bad.ErrorCode);
            Assert.Equal(4u, RTFieldMap.Count);

            var missing = Assert.Throws<DatafeedException>(() => RTFieldMap.Create("/no/such/fields.txt"));
            Assert.Equal(ErrorCode.NotFound, missing.ErrorCode);
            Assert.Equal(4u, RTFieldMap.Count);
            Assert.Equal("SYMBOL", RTFieldMap.GetFieldName(10));

            // An empty string gives an empty map rather than an error.
            RTFieldMap.CreateFromString("");
            Assert.Equal(0u, RTFieldMap.Count);
            Assert.Empty(RTFieldMap.Instance);
        }
    }
}
