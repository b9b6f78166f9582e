using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvveTec.Tests;

/// <summary>Points Core's data folder at a fresh temp folder before any Core type loads.</summary>
static class TestEnv
{
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "evvetec-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("EVVETEC_DATA", Data);
        Environment.SetEnvironmentVariable("EVVETEC_ALLOW_HTTP_ACCOUNT", "1");
    }
}
