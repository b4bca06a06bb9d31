namespace Brilara.Honeypot.Enumerations
{
    /// <summary>Operating systems the programs handle.</summary>
    public enum OsTypes
    {
        /// <summary>Microsoft Windows.</summary>
        Windows,

        /// <summary>Linux.</summary>
        Linux
    }
}
