using System.Runtime.CompilerServices;

namespace PrileRo.Tests;

static class TestSetup
{
    /// <summary>
    /// Points LocalApplicationData ($XDG_DATA_HOME here) at a fresh folder before any service is
    /// created, so that no test reads or writes the user's own data.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Directory.CreateTempSubdirectory("prilero-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
