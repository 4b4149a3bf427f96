using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SroLogin;

/// <summary>
/// Keeps the master password and the recovery answer only as PBKDF2-SHA256 verifiers with random
/// salts, derived with BackupStore's key derivation; neither secret is written. Each call reads the
/// file again, because a backup restore replaces it underneath.
/// </summary>
internal static class SecuritySettingsStore
{
    private const int Iterations = 240_000;
    private const int SaltSize = 32;
    private static readonly string SecurityPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin", "security-v2.json");

    private sealed class SecurityRecord
    {
        public int Version { get; set; } = 2;
        public string MasterSaltBase64 { get; set; } = "";
        public string MasterHashBase64 { get; set; } = "";
        public string RecoverySaltBase64 { get; set; } = "";
        public string RecoveryHashBase64 { get; set; } = "";
        public bool SaveGamePasswords { get; set; }
    }

    public static bool HasMasterPassword => !string.IsNullOrEmpty(Load()?.MasterHashBase64);

    public static bool HasRecoveryAnswer => !string.IsNullOrEmpty(Load()?.RecoveryHashBase64);

    public static bool SaveGamePasswords => Load()?.SaveGamePasswords == true;

    /// <summary>
    /// A missing security record while profiles are saved means the record was lost; a new master
    /// password would then orphan those profiles, so it is refused until the record is restored.
    /// </summary>
    public static bool CanCreateNewMasterPassword => Load() != null || ProfileStore.LoadAll().Count == 0;

    public static bool VerifyMasterPassword(string password)
    {
        var record = Load();
        return record != null && Matches(password, record.MasterSaltBase64, record.MasterHashBase64);
    }

    /// <summary>
    /// Creates or replaces the master verifier; an existing recovery answer stays.
    /// </summary>
    public static void CreateMasterPassword(string newPassword, bool saveGamePasswords)
    {
        var record = Load() ?? new SecurityRecord();
        (record.MasterSaltBase64, record.MasterHashBase64) = NewVerifier(newPassword);
        record.SaveGamePasswords = saveGamePasswords;
        Save(record);
    }

    /// <summary>
    /// 8 to 128 characters; the answer is compared case-sensitively.
    /// </summary>
    public static bool ValidRecoveryAnswer(string answer) => answer.Length >= 8 && answer.Length <= 128;

    public static void SetRecoveryAnswer(string currentMaster, string answer)
    {
        if (!VerifyMasterPassword(currentMaster))
        {
            throw new CryptographicException("Ana Şifre doğrulanamadı.");
        }

        if (!ValidRecoveryAnswer(answer))
        {
            throw new CryptographicException("Gizli yanıt 8-128 karakter olmalıdır.");
        }

        var record = Load()!;
        (record.RecoverySaltBase64, record.RecoveryHashBase64) = NewVerifier(answer);
        Save(record);
    }

    public static bool VerifyRecoveryAnswer(string answer)
    {
        var record = Load();
        return record != null && Matches(answer, record.RecoverySaltBase64, record.RecoveryHashBase64);
    }

    public static void ResetMasterPasswordWithRecovery(string answer, string newMaster)
    {
        if (!VerifyRecoveryAnswer(answer))
        {
            throw new CryptographicException("Gizli yanıt yanlış.");
        }

        var record = Load()!;
        (record.MasterSaltBase64, record.MasterHashBase64) = NewVerifier(newMaster);
        Save(record);
    }

    public static void SetSaveGamePasswords(bool value)
    {
        var record = Load() ?? new SecurityRecord();
        record.SaveGamePasswords = value;
        Save(record);
    }

    private static (string SaltBase64, string HashBase64) NewVerifier(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(BackupStore.DeriveKey(secret, salt, Iterations)));
    }

    /// <summary>
    /// An empty verifier matches nothing; the hashes are compared in fixed time.
    /// </summary>
    private static bool Matches(string secret, string saltBase64, string hashBase64)
    {
        if (string.IsNullOrEmpty(saltBase64) || string.IsNullOrEmpty(hashBase64))
        {
            return false;
        }

        try
        {
            var expected = Convert.FromBase64String(hashBase64);
            var actual = BackupStore.DeriveKey(secret, Convert.FromBase64String(saltBase64), Iterations);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static SecurityRecord? Load()
    {
        if (!File.Exists(SecurityPath))
        {
            return null;
        }

        return JsonSerializer.Deserialize<SecurityRecord>(File.ReadAllText(SecurityPath, Encoding.UTF8));
    }

    private static void Save(SecurityRecord record)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SecurityPath)!);
        var tmp = SecurityPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        File.Move(tmp, SecurityPath, true);
    }
}
