namespace CyveLia.Datafeed
{
    /// <summary>Symbol type used in specifying entity identifiers.</summary>
    public enum SymbolType
    {
        /// <summary>Unknown identifier type.</summary>
        Unknown = 0,

        /// <summary>CyveLia native identifier type (FSYM).</summary>
        Native = 1,

        /// <summary>CUSIP identifier type.</summary>
        CUSIP = 2,

        /// <summary>ISIN identifier type.</summary>
        ISIN = 3,

        /// <summary>SEDOL identifier type.</summary>
        SEDOL = 4
    }
}
