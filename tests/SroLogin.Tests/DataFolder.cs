using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SroLogin.Tests;

/// <summary>
/// Points LocalApplicationData at a temp folder before any store is touched, so the tests never
/// see or change the user's real SroLogin data.
/// </summary>
internal static class DataFolder
{
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin");

    [ModuleInitializer]
    internal static void Isolate()
    {
        // GetFolderPath gives "" for a folder that does not exist, so it is made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("SroLogin.Tests-").FullName);
    }

    internal static void Clear()
    {
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
