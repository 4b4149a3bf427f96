using System.IO;

namespace SroLogin;

/// <summary>
/// The install id names this installation to the signing, banner and telemetry services. It is
/// made once and kept in the data folder.
/// </summary>
internal static class TelemetryStore
{
    private static readonly string InstallIdPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin", "install-id.txt");

    public static string GetOrCreateInstallId()
    {
        if (File.Exists(InstallIdPath))
        {
            var saved = File.ReadAllText(InstallIdPath).Trim();
            if (Guid.TryParseExact(saved, "N", out _))
            {
                return saved;
            }
        }

        var installId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(InstallIdPath)!);
        var tmp = InstallIdPath + ".tmp";
        File.WriteAllText(tmp, installId);
        File.Move(tmp, InstallIdPath, true);
        return installId;
    }
}
