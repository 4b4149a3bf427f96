/*
 * Covers SecuritySettingsStore's master password, recovery answer and save-game-passwords
 * preference, each test starting from a cleared data folder. Passwords and answers compare
 * case-sensitively, the stored file does not contain the plain password, and only a recovery
 * answer of 8 to 128 characters is accepted, which can then reset the master password.
 */
using System.Security.Cryptography;
using Xunit;

namespace SroLogin.Tests;

public sealed class SecuritySettingsStoreTests
{
    public SecuritySettingsStoreTests() => DataFolder.Clear();

    [Fact]
    public void MasterPasswordIsCreatedVerifiedAndChanged()
    {
        Assert.False(SecuritySettingsStore.HasMasterPassword);
        Assert.False(SecuritySettingsStore.VerifyMasterPassword("anything1"));

        SecuritySettingsStore.CreateMasterPassword("first-master", saveGamePasswords: false);
        Assert.True(SecuritySettingsStore.HasMasterPassword);
        Assert.True(SecuritySettingsStore.VerifyMasterPassword("first-master"));
        Assert.False(SecuritySettingsStore.VerifyMasterPassword("First-master"));
        // security-v2.json is where the store keeps its record; the plain password must not appear
        // anywhere in it.
        Assert.DoesNotContain("first-master", File.ReadAllText(Path.Combine(DataFolder.Root, "security-v2.json")));

        // Creating a master password again replaces the old one.
        SecuritySettingsStore.CreateMasterPassword("second-master", saveGamePasswords: false);
        Assert.False(SecuritySettingsStore.VerifyMasterPassword("first-master"));
        Assert.True(SecuritySettingsStore.VerifyMasterPassword("second-master"));
    }

    [Fact]
    public void NewMasterPasswordIsRefusedWhenProfilesExistWithoutSecurityRecord()
    {
        // With no data at all a master password may be created; once a profile exists without a
        // security record it may not, and writing only the preference creates that record again.
        Assert.True(SecuritySettingsStore.CanCreateNewMasterPassword);

        ProfileStore.Save(new AccountProfile { ProfileId = "p1", ClientPath = @"C:\Game\silkroad.exe" });
        Assert.False(SecuritySettingsStore.CanCreateNewMasterPassword);

        SecuritySettingsStore.SetSaveGamePasswords(false);
        Assert.True(SecuritySettingsStore.CanCreateNewMasterPassword);
    }

    [Fact]
    public void RecoveryAnswerFollowsItsRuleAndResetsTheMasterPassword()
    {
        // Boundaries: 7 and 129 characters fail, 8 and 128 pass.
        Assert.False(SecuritySettingsStore.ValidRecoveryAnswer(new string('a', 7)));
        Assert.True(SecuritySettingsStore.ValidRecoveryAnswer(new string('a', 8)));
        Assert.True(SecuritySettingsStore.ValidRecoveryAnswer(new string('a', 128)));
        Assert.False(SecuritySettingsStore.ValidRecoveryAnswer(new string('a', 129)));

        SecuritySettingsStore.CreateMasterPassword("master-pass", saveGamePasswords: false);
        // Setting the answer needs the current master password; a wrong password and an answer
        // under 8 characters both throw, and nothing is stored.
        Assert.Throws<CryptographicException>(() => SecuritySettingsStore.SetRecoveryAnswer("wrong-pass", "Kirmizi Elma"));
        Assert.Throws<CryptographicException>(() => SecuritySettingsStore.SetRecoveryAnswer("master-pass", "short"));
        Assert.False(SecuritySettingsStore.HasRecoveryAnswer);

        SecuritySettingsStore.SetRecoveryAnswer("master-pass", "Kirmizi Elma");
        Assert.True(SecuritySettingsStore.HasRecoveryAnswer);
        Assert.True(SecuritySettingsStore.VerifyRecoveryAnswer("Kirmizi Elma"));
        Assert.False(SecuritySettingsStore.VerifyRecoveryAnswer("kirmizi elma"));

        // A wrong answer throws and leaves the old master password working.
        Assert.Throws<CryptographicException>(() => SecuritySettingsStore.ResetMasterPasswordWithRecovery("kirmizi elma", "new-master"));
        Assert.True(SecuritySettingsStore.VerifyMasterPassword("master-pass"));

        SecuritySettingsStore.ResetMasterPasswordWithRecovery("Kirmizi Elma", "new-master");
        Assert.True(SecuritySettingsStore.VerifyMasterPassword("new-master"));
        Assert.False(SecuritySettingsStore.VerifyMasterPassword("master-pass"));

        // Changing the master password keeps the recovery answer.
        SecuritySettingsStore.CreateMasterPassword("newest-master", saveGamePasswords: false);
        Assert.True(SecuritySettingsStore.VerifyRecoveryAnswer("Kirmizi Elma"));
    }

    [Fact]
    public void SaveGamePasswordsPreferenceIsKept()
    {
        SecuritySettingsStore.CreateMasterPassword("master-pass", saveGamePasswords: true);
        Assert.True(SecuritySettingsStore.SaveGamePasswords);

        // Turning the preference off keeps the master password valid.
        SecuritySettingsStore.SetSaveGamePasswords(false);
        Assert.False(SecuritySettingsStore.SaveGamePasswords);
        Assert.True(SecuritySettingsStore.VerifyMasterPassword("master-pass"));
    }
}
