using Xunit;

namespace AlroTec.Tests
{
    /// <summary>Tests that drive the engine stand-in in this process run one at a time.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }
}
