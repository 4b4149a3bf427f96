/*
 * Decides whether the application may run by asking a remote endpoint to sign a statement about
 * this install and version, then checking that signature against an embedded ECDSA public key. A
 * verified reply with sane timestamps is allowed and saved to a per-user cache file. If the
 * request fails, times out or can't be parsed, a re-verified cached reply for the same install and
 * version still allows use until its grace_until time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SroLogin;

internal static class AuthorizationService
{
    private const string AuthUrl = "https://portal.example/srologin/api/auth.php";
    private const string Version = "RC-48";
    /// <summary>
    /// With an 8-second timeout, a slow server counts as a failure and leads to the cache fallback
    /// rather than an indefinite wait.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly string CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin", "authorization-v1.json");

    private const string PublicKeyPem = """
    -----BEGIN PUBLIC KEY-----
    MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHp5pstXlLXvprX4DhVnmhulR6t5n
    2y0tqhKoL3RuPkYPrg1C2+jygUJtIBEW9mGv3WO1D86mHRIYlnh/rOCbYw==
    -----END PUBLIC KEY-----
    """;

    internal sealed record Result(bool Allowed, bool OfflineGrace, string Message);

    /// <summary>
    /// Property names match the JSON keys exactly, since the default System.Text.Json options
    /// compare names case-sensitively; the cache file uses the same shape.
    /// </summary>
    private sealed class AuthReply
    {
        public bool authorized { get; set; }
        public string install_id { get; set; }
        public string version { get; set; }
        public string nonce { get; set; }
        public long issued_at { get; set; }
        public long valid_until { get; set; }
        public long grace_until { get; set; }
        public string signature { get; set; }
        public string reason { get; set; }
    }

    public static async Task<Result> CheckAsync()
    {
        var installId = TelemetryStore.GetOrCreateInstallId();
        // The 24 random bytes encode to 32 base64url characters with no padding, and the reply
        // must echo this value, which ties the signed reply to this request.
        var nonce = Base64Url(RandomNumberGenerator.GetBytes(24));
        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["install_id"] = installId,
                ["version"] = Version,
                ["nonce"] = nonce,
            });
            using var response = await Client.PostAsync(AuthUrl, form);
            var json = await response.Content.ReadAsStringAsync();
            var reply = JsonSerializer.Deserialize<AuthReply>(json);
            // An explicit refusal, either a 403 or a success status with authorized false, denies
            // use at once without looking at the cache.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden || (reply != null && !reply.authorized && response.IsSuccessStatusCode))
            {
                return new Result(false, false, "Bu SroLogin sürümü sunucu tarafından yetkilendirilmedi.");
            }
            if (!response.IsSuccessStatusCode || reply == null || !reply.authorized)
            {
                throw new HttpRequestException("Authorization service unavailable.");
            }
            if (!string.Equals(reply.install_id, installId, StringComparison.OrdinalIgnoreCase) || !string.Equals(reply.version, Version, StringComparison.Ordinal) || !string.Equals(reply.nonce, nonce, StringComparison.Ordinal) || !Verify(reply))
            {
                return new Result(false, false, "TorreTor yetkilendirme imzası doğrulanamadı.");
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Up to 300 seconds of clock skew is allowed on issued_at: with now at 1000, issued_at
            // 1300 passes and 1301 fails. grace_until must not come before valid_until.
            if (reply.issued_at > now + 300 || reply.valid_until < now || reply.grace_until < reply.valid_until)
            {
                return new Result(false, false, "TorreTor yetkilendirme süresi geçersiz.");
            }
            SaveCache(reply);
            return new Result(true, false, string.Empty);
        }
        catch (Exception) when (TryLoadCache(installId, out var cached))
        {
            // This runs only when the filter found a cache file for this install id and version
            // that says authorized. The signature is checked again, so an edited file fails.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (cached != null && Verify(cached) && cached.grace_until >= now)
            {
                return new Result(true, true, "TorreTor bağlantısı geçici olarak kullanılamıyor; son doğrulama ile çevrimdışı devam ediliyor.");
            }
            return new Result(false, false, "TorreTor yetkilendirme servisine ulaşılamadı ve geçerli çevrimdışı yetki bulunamadı.");
        }
        catch
        {
            return new Result(false, false, "TorreTor yetkilendirme servisine ulaşılamadı. İlk çalıştırmada internet bağlantısı gereklidir.");
        }
    }

    private static bool Verify(AuthReply r)
    {
        if (string.IsNullOrWhiteSpace(r.install_id) || string.IsNullOrWhiteSpace(r.version) || string.IsNullOrWhiteSpace(r.nonce) || string.IsNullOrWhiteSpace(r.signature))
        {
            return false;
        }
        try
        {
            // The fields are joined with newlines under a fixed prefix, and the signer must build
            // the identical string, so changing or reordering any field breaks verification.
            var canonical = "SROLOGIN-AUTH-V1\n" + r.install_id + "\n" + r.version + "\n" + r.nonce + "\n" + r.issued_at + "\n" + r.valid_until + "\n" + r.grace_until;
            var signature = Base64UrlDecode(r.signature);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // Expects a DER-encoded signature over the SHA-256 hash; malformed base64 or key data
            // throws and is turned into false.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            return false;
        }
    }

    private static void SaveCache(AuthReply reply)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(reply));
        }
        catch
        {
            // Cache is only an offline convenience; current signed response already authorized use.
        }
    }

    private static bool TryLoadCache(string installId, out AuthReply reply)
    {
        reply = null;
        try
        {
            if (!File.Exists(CachePath))
            {
                return false;
            }
            reply = JsonSerializer.Deserialize<AuthReply>(File.ReadAllText(CachePath));
            // Only an authorized reply for this install id and version counts here; the caller
            // checks expiry and the signature.
            return reply != null && reply.authorized && string.Equals(reply.install_id, installId, StringComparison.OrdinalIgnoreCase) && string.Equals(reply.version, Version, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64Url removed: a 71-byte signature gives 95 characters, 95
        // % 4 is 3, so one '=' is added. A remainder of 1 makes FromBase64String throw.
        padded += (padded.Length % 4) switch { 2 => "==", 3 => "=", _ => string.Empty };
        return Convert.FromBase64String(padded);
    }
}
