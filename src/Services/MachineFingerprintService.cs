/*
 * Builds a per-machine, per-user identifier by joining the registry machine GUID, the current
 * user's SID, the machine name, the user name and a fixed salt with '|', hashing the result with
 * SHA-256 and returning 64 lowercase hex characters. ToShortCode turns that hash into a short
 * display code.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace CPanCleaner.Services;

public static class MachineFingerprintService
{
    public static string GetFingerprint()
    {
        var parts = new[]
        {
            ReadMachineGuid(),
            WindowsIdentity.GetCurrent().User?.Value ?? string.Empty,
            Environment.MachineName,
            Environment.UserName,
            "magua_c_cleaner"
        };

        // Blank parts are dropped rather than left as empty fields between separators, for example
        // when the registry value can't be read.
        var raw = string.Join("|", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string ToShortCode(string fingerprint)
    {
        var clean = new string((fingerprint ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // If fewer than 16 alphanumerics remain, they are returned uppercased and unformatted.
        // Otherwise only the first 12 are shown, so 'a1b2c3d4e5f6...' becomes MG-A1B2-C3D4-E5F6.
        if (clean.Length < 16)
        {
            return clean;
        }

        return $"MG-{clean.Substring(0, 4)}-{clean.Substring(4, 4)}-{clean.Substring(8, 4)}";
    }

    private static string ReadMachineGuid()
    {
        // Any registry failure yields an empty string, and GetFingerprint then leaves that part
        // out.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
