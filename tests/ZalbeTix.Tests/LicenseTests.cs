/*
 * Tests the licence gate as LicenseService and HardwareIdProvider work together: there is no
 * licence file at the start, several kinds of bad licence text are refused, and the hardware ID
 * stays the same. The first two tests rely on nothing being at LicenseService.ProgramDataPath, and
 * the second checks that refused text leaves it that way.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Data.Services;

namespace ZalbeTix.Tests;

/// <summary>The licence gate as the program joins it: HardwareIdProvider + LicenseService.</summary>
public class LicenseTests
{
    /// <summary>
    /// Each call builds a new service, so nothing is shared between checks.
    /// </summary>
    private static LicenseService Service() => new(new HardwareIdProvider(), NullLogger<LicenseService>.Instance);

    [Fact]
    public void No_licence_file_is_missing_and_not_allowed()
    {
        Assert.False(File.Exists(LicenseService.ProgramDataPath));
        var svc = Service();
        var r = svc.Check();
        Assert.Equal(LicenseStatus.Missing, r.Status);
        Assert.False(r.IsAllowed);
        // Check stores its result, and Current returns that same instance.
        Assert.Same(r, svc.Current);
    }

    [Fact]
    public void Install_refuses_empty_unsigned_and_tampered_text_and_writes_nothing()
    {
        // The payload is base64 of a licence JSON with a customer, a hardware ID and an expiry.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{\"customer\":\"Oto Servis\",\"hardwareId\":\"00000000-00000000-00000000-00000000\",\"validUntil\":\"2099-12-31\"}"));
        // The three texts are: empty, a payload with no signature, and a payload with a signature
        // that does not verify. Each is paired with the word its refusal message must contain.
        var texts = new[]
        {
            ("", "boş"),
            ($"{{\"payload\":\"{payload}\"}}", "signature"),
            ($"{{\"payload\":\"{payload}\",\"signature\":\"{Convert.ToBase64String(new byte[256])}\"}}", "GEÇERSİZ"),
        };
        var svc = Service();
        foreach (var (text, reason) in texts)
        {
            var r = svc.TryInstall(text);
            Assert.Equal(LicenseStatus.Invalid, r.Status);
            Assert.False(r.IsAllowed);
            Assert.Contains(reason, r.Message);
        }
        // Every refused install leaves no file behind.
        Assert.False(File.Exists(LicenseService.ProgramDataPath));
    }

    [Fact]
    public void Hardware_id_is_stable()
    {
        // Two separate service instances return the same hardware ID.
        Assert.Equal(Service().GetHardwareId(), Service().GetHardwareId());
    }
}
