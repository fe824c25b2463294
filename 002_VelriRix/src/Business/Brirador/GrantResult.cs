namespace VelriRix.Business.Brirador
{
    /// <summary>The answer to a grant request from the tray.</summary>
    public sealed class GrantResult
    {
        /// <summary>
        /// Nothing here keeps Ok, AlreadyHad and Error consistent; callers set each.
        /// </summary>
        public bool Ok { get; set; }
        public bool AlreadyHad { get; set; }
        public string Warning { get; set; }
        public string Error { get; set; }
    }
}
