/*
 * Turns the Windows machine GUID into a fixed-format identifier. LoadStableDeviceId reads the raw
 * value from the registry and passes it to FromMachineGuid, which normalizes and hashes it.
 * IsStableDeviceId checks only the output's shape. SelfCheck runs these in order and returns 0, or
 * the code of the first check that fails.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace BrisaNex;

internal static class DeviceIdentity
{
    /// <summary>
    /// Hashed ahead of the GUID, so every generated ID changes if this text changes.
    /// </summary>
    private const string Namespace = "BrisaNex.DeviceIdentity.v2|windows-machine-guid|";
    private const string Prefix = "device_v2_";
    private const string MachineGuidPath = @"SOFTWARE\Microsoft\Cryptography";

    internal static string FromMachineGuid(string? rawMachineGuid)
    {
        // Braced or uppercase input parses too; null, blank or unparsable input yields an empty
        // string, which callers treat as failure.
        if (!Guid.TryParse(rawMachineGuid?.Trim(), out var guid))
        {
            return "";
        }

        // Canonical lowercase "D" form makes "{6f96...}" and "6F96..." hash identically.
        var canonical = guid.ToString("D").ToLowerInvariant();
        var input = Encoding.UTF8.GetBytes(Namespace + canonical);
        var digest = SHA256.HashData(input);
        // A SHA-256 digest of 32 bytes gives 64 hex characters, so the result is 74 characters
        // long.
        return Prefix + Convert.ToHexString(digest).ToLowerInvariant();
    }

    internal static string LoadStableDeviceId()
    {
        // Tries the 64-bit view first; an exception or missing value falls through to the 32-bit
        // view.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var cryptographyKey = baseKey.OpenSubKey(MachineGuidPath);
                var deviceId = FromMachineGuid(cryptographyKey?.GetValue("MachineGuid")?.ToString());
                if (!string.IsNullOrEmpty(deviceId))
                {
                    return deviceId;
                }
            }
            catch
            {
                // Try the next registry view.
            }
        }

        return "";
    }

    internal static bool IsStableDeviceId(string? value)
    {
        if (value is null || value.Length != Prefix.Length + 64 || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        for (var index = Prefix.Length; index < value.Length; index++)
        {
            var character = value[index];
            // Uppercase hex is rejected, matching the lowercase output of FromMachineGuid.
            if ((character < '0' || character > '9') && (character < 'a' || character > 'f'))
            {
                return false;
            }
        }

        return true;
    }

    internal static int SelfCheck()
    {
        const string sampleGuid = "6F9619FF-8B86-D011-B42D-00C04FC964FF";
        var expected = FromMachineGuid(sampleGuid);
        if (!IsStableDeviceId(expected))
        {
            return 31;
        }

        // Braces and lowercase must still produce the same ID.
        if (!string.Equals(expected, FromMachineGuid("{" + sampleGuid.ToLowerInvariant() + "}"), StringComparison.Ordinal))
        {
            return 32;
        }

        if (string.Equals(expected, FromMachineGuid("7f9619ff-8b86-d011-b42d-00c04fc964ff"), StringComparison.Ordinal))
        {
            return 33;
        }

        if (!string.IsNullOrEmpty(FromMachineGuid("")))
        {
            return 34;
        }

        if (!string.IsNullOrEmpty(FromMachineGuid("not-a-guid")))
        {
            return 35;
        }

        // Checks 36 and 37 depend on the real registry of the running machine.
        var actual = LoadStableDeviceId();
        if (!IsStableDeviceId(actual))
        {
            return 36;
        }

        if (!string.Equals(actual, LoadStableDeviceId(), StringComparison.Ordinal))
        {
            return 37;
        }

        return 0;
    }
}
