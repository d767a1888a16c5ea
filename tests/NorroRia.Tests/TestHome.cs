// Every test of one run keeps the app's data and cache in folders of its own, under one app name
// (the tests' own delegates give the host that name), so the in-process tests find what another
// test put there and no run sees what an earlier one left behind.
using System.Runtime.CompilerServices;

namespace NorroRia.Tests;

static class TestHome
{
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("tests").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Directory.CreateDirectory(Path.Combine(home, "cache")).FullName);
        Foundation.AppleFolders.AppName = typeof(TestHome).Assembly.GetName().Name!;
    }
}
