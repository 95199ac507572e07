namespace CalmeNia
{
    /// <summary>
    /// What happened to one debug URL file; Blocking marks an outcome that must stop the caller.
    /// </summary>
    internal sealed class DebugUrlResult
    {
        public string Name;
        public DebugUrlOutcome Outcome;
        public string Detail;
        public bool Blocking;
    }
}
