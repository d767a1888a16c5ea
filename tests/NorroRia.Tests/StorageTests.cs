// Tests of the app's storage folders on the host's Essentials defaults.
using Microsoft.Maui;
using NorroRia.Storage;
using Xunit;

namespace NorroRia.Tests;

public class StorageTests
{
    [Fact]
    public void EveryStorageFolderIsCreatedUnderTheAppData()
    {
        AppleEssentials.Install(new MainLoop());
        AppStoragePaths.EnsureAllExist();
        Assert.StartsWith(Foundation.AppleFolders.AppData, AppStoragePaths.DataRoot);
        foreach (var dir in new[] { AppStoragePaths.Faces, AppStoragePaths.Library, AppStoragePaths.FaceMesh, AppStoragePaths.ShareArchives })
            Assert.True(Directory.Exists(dir), dir);
    }
}
