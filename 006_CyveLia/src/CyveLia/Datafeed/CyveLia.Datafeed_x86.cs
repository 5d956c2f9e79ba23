/*
 * Gives each field data kind a fixed integer code.
 */
namespace CyveLia.Datafeed
{
    public enum RTFieldType
    {
        Reserved = 0,
        Character = 1,
        String = 2,
        Integer = 3,
        Price = 4,
        Decimal = 5,
        /// <summary>
        /// No member has value 6; casting 6 yields an unnamed value.
        /// </summary>
        Enumeration = 7,
        Date = 8,
        Time = 9,
        Integer64 = 10,
        Epoch = 11
    }
}
