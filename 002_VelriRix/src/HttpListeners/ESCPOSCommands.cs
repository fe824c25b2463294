namespace VelriRix.HttpListeners
{
    /// <summary>ESC/POS receipt printer commands, as text for RawPrinterHelper.</summary>
    public static class ESCPOSCommands
    {
        public const string LineFeed = "\n";
    }
}
