namespace MiroDex.Inject
{
    /// <summary>What the attach probe found in the host.</summary>
    internal sealed class TitanAttachResult
    {
        public TitanAttachResult(int processId, bool stackRegionFound, string stackRegionTypeName, string titanVersion)
        {
            ProcessId = processId;
            StackRegionFound = stackRegionFound;
            StackRegionTypeName = stackRegionTypeName;
            TitanVersion = titanVersion;
        }

        public int ProcessId { get; }

        public bool StackRegionFound { get; }

        public string StackRegionTypeName { get; }

        public string TitanVersion { get; }
    }
}
