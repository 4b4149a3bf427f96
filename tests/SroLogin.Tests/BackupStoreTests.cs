/*
 * Tests the encrypted backup round trip in a cleared data folder where the constructor creates a
 * master password and saves one profile, giving two files to back up. They check that the right
 * master password creates, verifies and restores a backup, that a wrong one makes every operation
 * throw CryptographicException without creating a file, and that a tampered header is refused with
 * InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace SroLogin.Tests;

public sealed class BackupStoreTests
{
    /// <summary>
    /// Unique file per test class instance, and xUnit makes a new instance for every test.
    /// </summary>
    private readonly string _backupFile = Path.Combine(Path.GetTempPath(), "SroLogin.Tests-" + Guid.NewGuid().ToString("N") + ".srb");

    public BackupStoreTests()
    {
        DataFolder.Clear();
        SecuritySettingsStore.CreateMasterPassword("backup-master", saveGamePasswords: false);
        ProfileStore.Save(new AccountProfile { ProfileId = "p1", ClientPath = @"C:\Sro\silkroad.exe", ProfileName = "Kayitli" });
    }

    [Fact]
    public void BackupIsCreatedVerifiedAndRestored()
    {
        var created = BackupStore.CreateEncryptedBackup(_backupFile, "backup-master");
        Assert.Equal(2, created);

        var (fileCount, createdUtc) = BackupStore.VerifyBackup(_backupFile, "backup-master");
        Assert.Equal(2, fileCount);
        Assert.True(DateTime.UtcNow - createdUtc < TimeSpan.FromMinutes(5));

        // Clearing the data makes sure the restore, not leftover files, brings the profile back.
        DataFolder.Clear();
        Assert.Null(ProfileStore.LoadById("p1"));

        Assert.Equal(2, BackupStore.RestoreEncryptedBackup(_backupFile, "backup-master"));
        Assert.Equal("Kayitli", ProfileStore.LoadById("p1")!.ProfileName);
        Assert.True(SecuritySettingsStore.VerifyMasterPassword("backup-master"));
    }

    [Fact]
    public void WrongMasterPasswordIsRefused()
    {
        Assert.Throws<CryptographicException>(() => BackupStore.CreateEncryptedBackup(_backupFile, "not-the-master"));
        Assert.False(File.Exists(_backupFile));

        BackupStore.CreateEncryptedBackup(_backupFile, "backup-master");
        Assert.Throws<CryptographicException>(() => BackupStore.VerifyBackup(_backupFile, "not-the-master"));
        Assert.Throws<CryptographicException>(() => BackupStore.RestoreEncryptedBackup(_backupFile, "not-the-master"));
    }

    [Fact]
    public void BrokenHeaderIsRefused()
    {
        BackupStore.CreateEncryptedBackup(_backupFile, "backup-master");
        var envelope = JsonNode.Parse(File.ReadAllText(_backupFile))!;
        // Replaces the stored nonce with a different value; the expected error is
        // InvalidDataException, not a decryption failure.
        envelope["NonceBase64"] = "bm90IGEgbm9uY2U=";
        File.WriteAllText(_backupFile, envelope.ToJsonString());

        Assert.Throws<InvalidDataException>(() => BackupStore.VerifyBackup(_backupFile, "backup-master"));
        Assert.Throws<InvalidDataException>(() => BackupStore.RestoreEncryptedBackup(_backupFile, "backup-master"));
    }
}
