/*
 * Packs every file under the per-user data folder into an encrypted backup file and unpacks it
 * again. CreateEncryptedBackup and RestoreEncryptedBackup both check the master password through
 * SecuritySettingsStore. CreateEncryptedBackup turns the folder into a JSON payload of base64 file
 * contents, encrypts it with AES-GCM under a PBKDF2 key, and writes a JSON envelope holding the
 * salt, nonce, tag and ciphertext. ReadPayload reverses this for the other operations.
 * RestoreEncryptedBackup and VerifyBackup both go through ReadPayload, so a wrong password or a
 * changed file fails before anything is written.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SroLogin;

internal static class BackupStore
{
    /// <summary>
    /// PBKDF2 iteration count for new backups, and the fallback when an envelope stores no positive
    /// count.
    /// </summary>
    private const int Iterations = 240_000;
    private const int SaltSize = 32;
    /// <summary>
    /// A 32-byte key selects AES-256 for AesGcm.
    /// </summary>
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Root of all backed-up data under the user's local application data folder; backup entries
    /// are paths relative to it.
    /// </summary>
    private static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin");

    /// <summary>
    /// Returns the number of files packed, which can be zero when the folder is missing or empty.
    /// </summary>
    public static int CreateEncryptedBackup(string destinationFile, string masterPassword)
    {
        if (!SecuritySettingsStore.HasMasterPassword || !SecuritySettingsStore.VerifyMasterPassword(masterPassword))
        {
            throw new CryptographicException("Ana şifre doğrulanamadı.");
        }

        var payload = new BackupPayload();
        if (Directory.Exists(DataRoot))
        {
            foreach (var file in Directory.EnumerateFiles(DataRoot, "*", SearchOption.AllDirectories))
            {
                // Files ending in .tmp or .srb are left out of the payload.
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".srb", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Keys always use forward slashes, so a backup made on one separator convention
                // restores on another.
                var relative = Path.GetRelativePath(DataRoot, file).Replace('\\', '/');
                var bytes = File.ReadAllBytes(file);
                payload.FilesBase64[relative] = Convert.ToBase64String(bytes);
            }
        }

        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // A fresh random salt and nonce per backup give a new key and nonce each time, so the same
        // password never reuses a key and nonce pair.
        var key = DeriveKey(masterPassword, salt, Iterations);
        var cipher = new byte[plainBytes.Length];
        var tag = new byte[TagSize];

        try
        {
            using (var aesGcm = new AesGcm(key, TagSize))
            {
                // The fixed associated data must match the value used in ReadPayload, or
                // decryption fails the tag check.
                aesGcm.Encrypt(nonce, plainBytes, cipher, tag, System.Text.Encoding.UTF8.GetBytes("SroLogin-Backup-v1"));
            }

            var envelope = new BackupEnvelope
            {
                Version = 1,
                Iterations = Iterations,
                SaltBase64 = Convert.ToBase64String(salt),
                NonceBase64 = Convert.ToBase64String(nonce),
                TagBase64 = Convert.ToBase64String(tag),
                CipherTextBase64 = Convert.ToBase64String(cipher)
            };

            var tmp = destinationFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
            // Writing to a temp file and then moving it over the target means an existing backup
            // is only replaced by a fully written one.
            File.Move(tmp, destinationFile, true);

            // Yedekten geri dönerken başka şifreyle karışmasın diye oluşturan cihaz da PBKDF2 ile kendi gerçek yedeğini doğrular.
            ReadPayload(destinationFile, masterPassword);
            return payload.FilesBase64.Count;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(cipher);
            CryptographicOperations.ZeroMemory(tag);
        }
    }

    public static int RestoreEncryptedBackup(string sourceFile, string masterPassword)
    {
        var payload = ReadPayload(sourceFile, masterPassword);
        Directory.CreateDirectory(DataRoot);
        // The trailing separator keeps the prefix check from accepting a sibling folder whose name
        // starts with the same text.
        var dataFullPath = Path.GetFullPath(DataRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Önce bütün dosyaları hazırlayıp yolları denetliyoruz; bozuk yedek yarım geri yükleme bırakmasın.
        var preparedFiles = new List<(string Path, byte[] Bytes)>();

        try
        {
            foreach (var kv in payload.FilesBase64)
            {
                var localRelative = kv.Key.Replace('/', Path.DirectorySeparatorChar);
                var full = Path.GetFullPath(Path.Combine(DataRoot, localRelative));
                // An entry such as "../x" resolves outside DataRoot and is rejected before any
                // file is written.
                if (!full.StartsWith(dataFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Yedek içinde geçersiz dosya yolu bulundu.");
                }

                // Base64 decoding happens in this first pass too, so a malformed entry throws
                // before the disk is touched.
                preparedFiles.Add((full, Convert.FromBase64String(kv.Value)));
            }

            foreach (var (path, bytes) in preparedFiles)
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var tmp = path + ".restore.tmp";
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, path, true);
            }

            // This check runs after the files are written and tests the password against the
            // restored settings; if it fails, the exception is thrown with the restored files left
            // in place.
            if (!SecuritySettingsStore.HasMasterPassword
                || !SecuritySettingsStore.VerifyMasterPassword(masterPassword))
            {
                throw new CryptographicException(
                    "Yedek açıldı ancak geri yüklenen ana şifre kaydı doğrulanamadı.");
            }

            return preparedFiles.Count;
        }
        finally
        {
            // Decoded file contents are wiped whether the restore succeeds or throws.
            foreach (var (_, bytes) in preparedFiles)
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    /// <summary>
    /// Decrypts without writing anything, so a backup and password can be checked before a restore.
    /// </summary>
    public static (int FileCount, DateTime CreatedUtc) VerifyBackup(string sourceFile, string masterPassword)
    {
        var payload = ReadPayload(sourceFile, masterPassword);
        return (payload.FilesBase64.Count, payload.CreatedUtc);
    }

    private static BackupPayload ReadPayload(string sourceFile, string masterPassword)
    {
        if (!File.Exists(sourceFile))
        {
            throw new FileNotFoundException("Yedek dosyası bulunamadı.", sourceFile);
        }

        var envelope = JsonSerializer.Deserialize<BackupEnvelope>(File.ReadAllText(sourceFile, System.Text.Encoding.UTF8));
        // The Kdf field is never set in CreateEncryptedBackup, so this check passes only through
        // the value BackupEnvelope gives it by default.
        if (envelope == null || envelope.Version != 1 || envelope.Kdf != "PBKDF2-SHA256")
        {
            throw new InvalidDataException("Desteklenmeyen veya bozuk SrOLogin yedek dosyası.");
        }

        byte[] salt, nonce, tag, cipher;
        try
        {
            salt = Convert.FromBase64String(envelope.SaltBase64);
            nonce = Convert.FromBase64String(envelope.NonceBase64);
            tag = Convert.FromBase64String(envelope.TagBase64);
            cipher = Convert.FromBase64String(envelope.CipherTextBase64);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Yedek başlığındaki şifreleme alanları bozuk.", ex);
        }

        // An empty ciphertext is rejected, since a serialized payload is never zero bytes long.
        if (salt.Length != SaltSize || nonce.Length != NonceSize || tag.Length != TagSize || cipher.Length == 0)
        {
            throw new InvalidDataException("Yedek başlığındaki şifreleme alanlarının boyutu geçersiz.");
        }
        // A stored count of 0 or less falls back to 240,000; any positive value is used as
        // written.
        var key = DeriveKey(masterPassword, salt, envelope.Iterations is > 0 ? envelope.Iterations : Iterations);
        var plain = new byte[cipher.Length];

        try
        {
            using (var aesGcm = new AesGcm(key, TagSize))
            {
                aesGcm.Decrypt(nonce, cipher, tag, plain, System.Text.Encoding.UTF8.GetBytes("SroLogin-Backup-v1"));
            }

            return JsonSerializer.Deserialize<BackupPayload>(plain) ?? throw new InvalidDataException("Yedek içeriği okunamadı.");
        }
        catch (CryptographicException)
        {
            // A tag mismatch looks the same for a wrong password and a damaged file, so both get
            // one message; JSON errors in the payload are not caught here.
            throw new CryptographicException("Ana şifre yanlış veya yedek dosyası bozulmuş.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(cipher);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Turns a password into a 32-byte key with PBKDF2 and HMAC-SHA256, and wipes the UTF-8
    /// password bytes afterwards.
    /// </summary>
    internal static byte[] DeriveKey(string password, byte[] salt, int iterations)
    {
        var passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, iterations, HashAlgorithmName.SHA256, KeySize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
}
