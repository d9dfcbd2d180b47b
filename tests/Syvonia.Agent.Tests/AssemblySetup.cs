using System.Runtime.CompilerServices;

// Tests change process-wide environment variables, so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvonia.Agent.Tests;

internal static class AssemblySetup
{
    /// <summary>
    /// Before any test runs, the network scan's connectivity test is pointed at this machine.
    /// </summary>
    [ModuleInitializer]
    internal static void PointConnectivityTestAtThisMachine()
    {
        Environment.SetEnvironmentVariable("SYVONIA_AGENT_CONNECTIVITY_TEST_HOST", "127.0.0.1");
    }
}
