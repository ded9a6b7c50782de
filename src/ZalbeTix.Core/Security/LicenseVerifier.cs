/*
 * Checks offline license files signed with RSA-SHA256 over PKCS#1 v1.5. A file is a JSON envelope
 * holding a base64 payload and a base64 signature. Parse decodes both, verifies the signature
 * against the embedded public key, and only then deserializes the payload into LicenseInfo.
 * VerifySignature first confirms, through IsKeyIntact, that the key text still hashes to the
 * stored fingerprint. CreateLicenseFile and SignText produce matching signatures from a PEM
 * private key. HardwareMatches compares device IDs part by part.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.Core.Security;

/// <summary>
/// Offline lisans doğrulama: RSA-SHA256 imzalı JSON zarfı (payload + signature).
/// Gömülü PUBLIC KEY imzayı denetler; imza geçersizse lisans kabul edilmez.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>
    /// Base64 of a DER SubjectPublicKeyInfo, imported in VerifySignature. Any edit to this text
    /// makes IsKeyIntact fail unless PublicKeyFingerprint is changed with it.
    /// </summary>
    public const string PublicKeyDerBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtTvdkbSofE436fWFk2kCRFPbY82JeKSr3Afrr/o5QdQfwcS5EHcS3vFsG1LIwEPuBe/ZVG/SWZhcVcvdcPUxZIt88QOrDk7Iwzd4YP9OJxdsD2AEddXzTX4NhrL9fhVBKW0N7PadpTI+3+qM8E7KlgT3qooEYlZvuPq+omdoREr9TloE1Ybzrdo+ivY6uD43E2ZPYuyUT7+HrdW1ox5OodXQxGtcyeARvSjNDIpUmwSUuxrfBn35RXsxgNm1V8cS+vat91hMzZ4uVqbptY6UujmcRNBDOO04SpuqXn6oOwgD9er336AIKGGb9BMioJGJgaur7cFEu3T0Q/KaTX/KdwIDAQAB";
    /// <summary>
    /// Hex SHA-256 of the UTF-8 bytes of the base64 key text itself, not of the decoded DER.
    /// </summary>
    public const string PublicKeyFingerprint = "42edad6cab4dacc08c091f11efc48fe497492f71d60bed161083c55d33b49f69";

    /// <summary>Gömülü public key'in SHA-256 özetinin sabit fingerprint ile eşleştiğini onaylar.</summary>
    public static bool IsKeyIntact()
    {
        try
        {
            // Hashes the base64 string as written, so reformatting it, even with whitespace,
            // changes the hash.
            var sha = SHA256.HashData(Encoding.UTF8.GetBytes(PublicKeyDerBase64));
            return string.Equals(Convert.ToHexString(sha), PublicKeyFingerprint, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Lisans dosya içeriğini okur (imza + payload base64 JSON).</summary>
    public static LicenseInfo? Parse(string fileText, out string reason)
    {
        reason = string.Empty;
        try
        {
            // Null input is treated as empty, so it gets the empty-text reason instead of an
            // exception.
            var raw = (fileText ?? string.Empty).Trim();
            if (raw.Length == 0) { reason = "Lisans metni boş."; return null; }
            // Property names are matched case-insensitively, so "payload" and "Payload" both bind.
            var env = JsonSerializer.Deserialize<Envelope>(raw, JsonOpts);
            if (env == null || string.IsNullOrWhiteSpace(env.Payload) || string.IsNullOrWhiteSpace(env.Signature))
            { reason = "Lisans formatı tanınmadı (payload/signature yok)."; return null; }

            // Bad base64 throws FormatException. The catch below turns it into a reason that
            // starts with the exception message.
            var payloadBytes = Convert.FromBase64String(env.Payload.Trim());
            var sigBytes = Convert.FromBase64String(env.Signature.Trim());

            // The signature covers the exact payload bytes and is checked before any payload field
            // is read.
            if (!VerifySignature(payloadBytes, sigBytes))
            { reason = "Lisans imzası GEÇERSİZ."; return null; }

            var info = JsonSerializer.Deserialize<LicenseInfo>(Encoding.UTF8.GetString(payloadBytes), JsonOpts);
            // Even a correctly signed payload is rejected without a customer name and an end date.
            if (info == null || string.IsNullOrWhiteSpace(info.Customer) || info.ValidUntilDate == null)
            { reason = "Lisans içeriği eksik (müşteri / bitiş tarihi)."; return null; }

            return info;
        }
        catch (Exception ex)
        {
            reason = "Lisans okunamadı: " + ex.Message;
            return null;
        }
    }

    /// <summary>RSA-SHA256 imzasını gömülü public key ile denetler (exception atmaz; geçersiz→false).</summary>
    public static bool VerifySignature(byte[] data, byte[] signature)
    {
        try
        {
            // If the embedded key was altered, every signature is rejected, including one that
            // would verify under the altered key.
            if (!IsKeyIntact()) return false;

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyDerBase64), out _);
            // Padding and hash must stay the same as in CreateLicenseFile and SignText, or their
            // output will not verify here.
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>Verilen özel anahtarla (PEM) lisans dosyası üretir.</summary>
    public static string CreateLicenseFile(LicenseInfo info, string privateKeyPem)
    {
        // Only these serialized bytes are signed. Parse verifies the bytes decoded from base64, so
        // differences from later re-serialization do not matter.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info, JsonOpts));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem.AsSpan());
        var sig = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var env = new Envelope { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(sig) };
        // The envelope is written camelCase and indented; Parse reads it whatever the case or
        // whitespace.
        return JsonSerializer.Serialize(env, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true });
    }

    /// <summary>Bir metni özel anahtarla (PEM) imzalar.</summary>
    public static string SignText(string text, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem.AsSpan());
        return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// Cihaz kimliği eşleme: "-" ile ayrılmış parçalardan aynı sırada en az minMatch
    /// tanesi eşleşiyorsa geçerli (kısmi donanım değişikliği). Boş ve "00000000" parçalar sayılmaz.
    /// </summary>
    public static bool HardwareMatches(string? licensed, string actual, int minMatch = 2)
    {
        // A missing ID on either side never matches, even if both are empty.
        if (string.IsNullOrWhiteSpace(licensed) || string.IsNullOrWhiteSpace(actual)) return false;
        // An exact case-insensitive match passes at once, whatever minMatch is.
        if (string.Equals(licensed, actual, StringComparison.OrdinalIgnoreCase)) return true;

        var a = licensed.Split('-');
        var b = actual.Split('-');
        // Parts are compared by position, and parts past the shorter ID are ignored.
        var n = Math.Min(a.Length, b.Length);
        var match = 0;
        for (int i = 0; i < n; i++)
        {
            // Example: "AAAA-BBBB-00000000-DDDD" against "AAAA-XXXX-00000000-DDDD" with minMatch
            // 2. Index 0 matches and index 1 differs. Index 2 is skipped because it is all zeros.
            // Index 3 matches, so the count is 2 and the result is true.
            if (!string.IsNullOrEmpty(a[i]) && a[i] != "00000000" && string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase))
                match++;
        }
        return match >= minMatch;
    }

    /// <summary>
    /// Shared by Parse and CreateLicenseFile so that payload property names are written and read
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    /// <summary>
    /// The outer JSON shape; its fields hold base64 text, not raw JSON.
    /// </summary>
    private sealed class Envelope
    {
        public string Payload { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
    }
}
