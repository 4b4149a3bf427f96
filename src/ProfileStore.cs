using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SroLogin;

/// <summary>
/// Keeps every account profile in one JSON file. Each call reads the file again, so a restore that
/// replaces it underneath is seen at once.
/// </summary>
internal static class ProfileStore
{
    private static readonly string ProfilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin", "profiles.json");

    internal static List<AccountProfile> LoadAll()
    {
        if (!File.Exists(ProfilesPath))
        {
            return new List<AccountProfile>();
        }

        return JsonSerializer.Deserialize<List<AccountProfile>>(File.ReadAllText(ProfilesPath, Encoding.UTF8)) ?? new List<AccountProfile>();
    }

    /// <summary>
    /// Adds the profile, or replaces the saved one with the same ProfileId in its place.
    /// </summary>
    public static void Save(AccountProfile profile)
    {
        var profiles = LoadAll();
        var index = profiles.FindIndex(p => p.ProfileId == profile.ProfileId);
        if (index >= 0)
        {
            profiles[index] = profile;
        }
        else
        {
            profiles.Add(profile);
        }

        Write(profiles);
    }

    public static AccountProfile? LoadById(string profileId) => LoadAll().FirstOrDefault(p => p.ProfileId == profileId);

    /// <summary>
    /// Client paths compare ignoring case, as Windows paths do; the saved order is kept.
    /// </summary>
    public static List<AccountProfile> LoadForClient(string clientPath) =>
        LoadAll().Where(p => string.Equals(p.ClientPath, clientPath, StringComparison.OrdinalIgnoreCase)).ToList();

    public static void DeleteProfile(string profileId)
    {
        var profiles = LoadAll();
        if (profiles.RemoveAll(p => p.ProfileId == profileId) > 0)
        {
            Write(profiles);
        }
    }

    /// <summary>
    /// Windows DPAPI in the current user's scope, so only this Windows account can decrypt the
    /// value. An empty value stays empty.
    /// </summary>
    public static string ProtectPassword(string plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            return "";
        }

        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Throws on a value that is not Base64 or that DPAPI cannot decrypt; callers catch it.
    /// </summary>
    public static string UnprotectPassword(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
    }

    private static void Write(List<AccountProfile> profiles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilesPath)!);
        var tmp = ProfilesPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        File.Move(tmp, ProfilesPath, true);
    }
}
