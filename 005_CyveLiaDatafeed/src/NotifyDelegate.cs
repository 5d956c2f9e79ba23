namespace CyveLia.Datafeed
{
    /// <summary>
    /// Placeholder for COM/wrapper generic notify def.
    /// </summary>
    public delegate void NotifyDelegate();
}
