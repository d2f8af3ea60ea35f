/*
 * Builds a device fingerprint by joining the machine name, the user name and the Windows
 * MachineGuid with a fixed suffix, then hashing the result with SHA-256 into a 64-character
 * uppercase hex string. ReadMachineGuid tries the 64-bit registry view and then the 32-bit one.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SoldaLio.Launcher.Services;

public sealed class DeviceIdService
{
    public string GetHwidHash()
    {
        var values = new List<string> { Environment.MachineName, Environment.UserName };
        var machineGuid = ReadMachineGuid();
        if (!string.IsNullOrWhiteSpace(machineGuid))
        {
            values.Add(machineGuid);
        }
        else
        {
            // A fixed placeholder keeps the hash dependent on the name and user when no GUID is
            // found; changing any part, or the suffix, changes every id.
            values.Add("machine-guid-unavailable");
        }

        var raw = string.Join("|", values) + "|soldalio-launcher-v1";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes);
    }

    private static string? ReadMachineGuid()
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value yields null here, and the loop moves on to the next view.
                var value = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch
            {
                // Fall through. The caller also mixes in username and machine name.
            }
        }

        return null;
    }
}
