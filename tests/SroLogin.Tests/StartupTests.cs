/*
 * Checks startup pieces that must hold with no prior data: the install id is 32 lowercase hex
 * characters and stays the same once made, authorization is refused without offline grace when
 * there is neither a service approval nor a valid cached one, and the launcher reports a missing
 * silkroad.exe or sro_client.exe instead of starting.
 */
using System.Text.Json;
using Xunit;

namespace SroLogin.Tests;

public sealed class StartupTests
{
    public StartupTests() => DataFolder.Clear();

    [Fact]
    public void InstallIdIsMadeOnceAndKept()
    {
        var first = TelemetryStore.GetOrCreateInstallId();
        Assert.Matches("^[0-9a-f]{32}$", first);
        Assert.Equal(first, TelemetryStore.GetOrCreateInstallId());
    }

    [Fact]
    public async Task AuthorizationIsRefusedWithoutServiceOrCache()
    {
        var result = await AuthorizationService.CheckAsync();

        Assert.False(result.Allowed);
        Assert.False(result.OfflineGrace);
    }

    [Fact]
    public async Task ForgedCachedApprovalIsRefused()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Directory.CreateDirectory(DataFolder.Root);
        // Writes a cache whose times are all still valid and whose install id matches, so only the
        // signature can cause the refusal.
        File.WriteAllText(Path.Combine(DataFolder.Root, "authorization-v1.json"), JsonSerializer.Serialize(new
        {
            authorized = true,
            install_id = TelemetryStore.GetOrCreateInstallId(),
            version = "RC-48",
            nonce = "cached-nonce",
            issued_at = now,
            valid_until = now + 3600,
            grace_until = now + 86400,
            signature = "MEUCIQDforgedforgedforgedforgedforgedforgedforgedAiAforgedforgedforgedforgedforgedforged",
        }));

        var result = await AuthorizationService.CheckAsync();

        Assert.False(result.Allowed);
        Assert.False(result.OfflineGrace);
        Assert.Contains("geçerli çevrimdışı yetki bulunamadı", result.Message);
    }

    [Fact]
    public void LaunchFailsWithoutTheGameFiles()
    {
        // Empty temp folder: the first call finds no silkroad.exe, then an empty silkroad.exe is
        // written so the check moves on to sro_client.exe.
        var gameDir = Directory.CreateTempSubdirectory("SroLogin.Tests-").FullName;
        var silkroad = Path.Combine(gameDir, "silkroad.exe");

        var missingLauncher = EdxCoreLauncher.LaunchFromSilkroadPath(silkroad);
        Assert.False(missingLauncher.Success);
        Assert.Contains("silkroad.exe bulunamadı", missingLauncher.Message);

        File.WriteAllText(silkroad, "");
        var missingClient = EdxCoreLauncher.LaunchFromSilkroadPath(silkroad);
        Assert.False(missingClient.Success);
        Assert.Contains("sro_client.exe bulunamadı", missingClient.Message);
    }
}
