/*
 * Builds a fixed-order identifier from processor ID, baseboard serial, one disk serial and the
 * Windows MachineGuid. Each source that throws, is blank or holds a filler value gives the segment
 * "00000000" instead of failing, so the result always has four segments. The value is computed on
 * the first call and reused by that instance afterwards.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ZalbeTix.Core.Abstractions;
using Microsoft.Win32;

namespace ZalbeTix.Data.Services;

/// WMI + MachineGuid birleşimi → her bileşen SHA256 ilk 4 byte (8 küçük harf hex) → "-" ile birleştirilir.
/// Aynı makineden hep aynı değer üretilir.
[SupportedOSPlatform("windows")]
public sealed class HardwareIdProvider : IHardwareIdProvider
{
    private string? _cached;

    public string GetHardwareId()
    {
        // Later calls return the stored string without querying WMI or the registry.
        if (_cached is not null) return _cached;

        var cpu = Wmi("Win32_Processor", "ProcessorId");
        var board = Wmi("Win32_BaseBoard", "SerialNumber");
        var disk = WmiDisk();
        var guid = MachineGuid();

        _cached = string.Join("-", new[] { cpu, board, disk, guid }.Select(Short));
        return _cached;
    }

    private static string Short(string? raw)
    {
        raw = (raw ?? string.Empty).Trim();
        // Maps blank and common filler values to one fixed segment, so hardware reporting them
        // always yields the same part.
        if (raw.Length == 0 || raw.Equals("None", StringComparison.OrdinalIgnoreCase)
            || raw.StartsWith("To be filled", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("Default string", StringComparison.OrdinalIgnoreCase))
            return "00000000";
        // Upper-casing first makes the segment case-insensitive: "abc" and "ABC" hash alike.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToUpperInvariant()));
        return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    private static string? Wmi(string cls, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            // Uses the first instance with a non-blank value.
            foreach (ManagementObject mo in s.Get())
            {
                var v = mo[prop]?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
        }
        catch { }
        // Query errors are swallowed, and the caller gets null, which becomes the zero segment.
        return null;
    }

    private static string? WmiDisk()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Index, SerialNumber FROM Win32_DiskDrive");
            string? first = null;
            foreach (ManagementObject mo in s.Get())
            {
                var sn = mo["SerialNumber"]?.ToString();
                if (string.IsNullOrWhiteSpace(sn)) continue;
                // Prefers the disk at Index 0. A missing Index counts as 1, so such a disk serves
                // only as the first-seen fallback.
                if (Convert.ToInt32(mo["Index"] ?? 1) == 0) return sn;   // fiziksel disk 0
                first ??= sn;
            }
            return first;
        }
        catch { return null; }
    }

    private static string? MachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch { return null; }
    }
}
