/*
 * Checks ProfileStore in one pass over a cleared data folder: saving by ProfileId, loading per
 * client path compared ignoring case, replacing a profile by saving its id again, and deleting one
 * without touching the others.
 */
using Xunit;

namespace SroLogin.Tests;

public sealed class ProfileStoreTests
{
    public ProfileStoreTests() => DataFolder.Clear();

    [Fact]
    public void ProfilesAreSavedReplacedLoadedPerClientAndDeleted()
    {
        ProfileStore.Save(new AccountProfile { ProfileId = "a", ClientPath = @"C:\Sro\silkroad.exe", ProfileName = "One", GameId = "gamer1" });
        ProfileStore.Save(new AccountProfile { ProfileId = "b", ClientPath = @"D:\Other\silkroad.exe", ProfileName = "Two" });
        ProfileStore.Save(new AccountProfile { ProfileId = "c", ClientPath = @"C:\SRO\SILKROAD.EXE", ProfileName = "Three" });

        // Profile c's path differs from a's only in case, so both are returned in save order; b's
        // other path is left out.
        Assert.Equal(new[] { "a", "c" }, ProfileStore.LoadForClient(@"c:\sro\silkroad.exe").Select(p => p.ProfileId));
        Assert.Equal("gamer1", ProfileStore.LoadById("a")!.GameId);
        Assert.Null(ProfileStore.LoadById("missing"));

        // Saving id a again replaces it in place: the edited profile keeps its place before c and
        // its new flag is stored.
        ProfileStore.Save(new AccountProfile { ProfileId = "a", ClientPath = @"C:\Sro\silkroad.exe", ProfileName = "One edited", NeedsCharacterTraining = true });
        Assert.Equal(new[] { "One edited", "Three" }, ProfileStore.LoadForClient(@"C:\Sro\silkroad.exe").Select(p => p.ProfileName));
        Assert.True(ProfileStore.LoadById("a")!.NeedsCharacterTraining);

        ProfileStore.DeleteProfile("a");
        Assert.Null(ProfileStore.LoadById("a"));
        // After the delete only c remains for this path, while b on the other path is untouched.
        Assert.Equal(new[] { "c" }, ProfileStore.LoadForClient(@"C:\Sro\silkroad.exe").Select(p => p.ProfileId));
        Assert.NotNull(ProfileStore.LoadById("b"));
    }
}
