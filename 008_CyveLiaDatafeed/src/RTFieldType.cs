namespace CyveLia.Datafeed
{
    /// <summary>Realtime field type options.</summary>
    public enum RTFieldType
    {
        /// <summary>Reserved type.</summary>
        Reserved = 0,

        /// <summary>Character type</summary>
        Character = 1,

        /// <summary>String type</summary>
        String = 2,

        /// <summary>Integer type</summary>
        Integer = 3,

        /// <summary>Price type</summary>
        Price = 4,

        /// <summary>Decimal type</summary>
        Decimal = 5,

        /// <summary>Enumeration type</summary>
        Enumeration = 7,

        /// <summary>Date type</summary>
        Date = 8,

        /// <summary>Time type</summary>
        Time = 9,

        /// <summary>Integer 64 type</summary>
        Integer64 = 10,

        /// <summary>Epoch type</summary>
        Epoch = 11
    }
}
