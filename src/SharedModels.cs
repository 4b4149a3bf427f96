using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SroLogin
{
    /// <summary>
    /// The KDF settings, salt, nonce and tag are stored with each backup, so it can be decrypted
    /// with exactly the values it was written with.
    /// </summary>
    internal sealed class BackupEnvelope
    {
        public int Version { get; set; } = 1;
        public string Kdf { get; set; } = "PBKDF2-SHA256";
        public int Iterations { get; set; } = 240_000;
        public string SaltBase64 { get; set; } = "";
        public string NonceBase64 { get; set; } = "";
        public string TagBase64 { get; set; } = "";
        public string CipherTextBase64 { get; set; } = "";
    }

    /// <summary>
    /// One saved game account, bound to the silkroad.exe path it was added under. The password and
    /// recovery fields hold ProfileStore.ProtectPassword output, never plain text.
    /// </summary>
    public sealed class AccountProfile
    {
        public string ProfileId { get; set; } = "";
        public string ClientPath { get; set; } = "";
        public string ProfileName { get; set; } = "";
        public string GameId { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedRecoveryEmail { get; set; } = "";
        public string EncryptedRecoverySecret { get; set; } = "";
        public string DefaultCharacter { get; set; } = "";
        public int CharacterRegisterSlot { get; set; }
        public bool AutoLogin { get; set; }
        public bool AutoReconnect { get; set; }
        public bool TrackOnStartup { get; set; }
        public bool NeedsCharacterTraining { get; set; }
    }

    internal sealed class BackupPayload
    {
        public int Version { get; set; } = 1;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Keys are case-insensitive, so two file names that differ only by case collide, and the
        /// later one replaces the earlier.
        /// </summary>
        public Dictionary<string, string> FilesBase64 { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
