/*
 * Derives a device identifier from a fixed domain string, the registry MachineGuid and the current
 * user's SID, hashed with SHA-256 and computed once per process. When the GUID or SID cannot be
 * read, the machine or user name stands in.
 */
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace PaceMateApp.Services;

/// <summary>
/// Eine stabile, lokale Geraete-Kennung: ein Hash aus der MachineGuid des
/// Rechners und der SID des angemeldeten Benutzers.
/// </summary>
public static class DeviceId
{
    /// <summary>
    /// Part of the hashed input, so changing this string changes every identifier produced.
    /// </summary>
    private const string Domain = "PaceMate-Device-v1";

    private static string? _cached;

    /// <summary>Lowercase hex SHA-256.</summary>
    public static string Current
    {
        get
        {
            // The value is cached after the first read, so later registry or user changes take
            // effect only in a new process.
            if (_cached != null)
                return _cached;
            string raw = $"{Domain}|{MachineGuid()}|{UserSid()}";
            byte[] bytes = Encoding.UTF8.GetBytes(raw);
            byte[] hash = SHA256.HashData(bytes);
            _cached = Convert.ToHexString(hash).ToLowerInvariant();
            return _cached;
        }
    }

    public static string Label
    {
        get
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return "PC";
            }
        }
    }

    private static string MachineGuid()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the real key rather
            // than the redirected one.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? guid = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(guid))
                return guid.Trim();
            Log.Warn("[DeviceId] MachineGuid nicht lesbar - weiche auf den Rechnernamen aus.");
        }
        catch (Exception ex)
        {
            Log.Warn("[DeviceId] MachineGuid nicht lesbar", ex);
        }

        try
        {
            // The prefix keeps a name-based input apart from a real GUID, though the resulting
            // identifier differs from the GUID-based one.
            return "name:" + Environment.MachineName;
        }
        catch
        {
            return "unbekannt";
        }
    }

    private static string UserSid()
    {
        try
        {
            string? sid = WindowsIdentity.GetCurrent().User?.Value;
            if (!string.IsNullOrWhiteSpace(sid))
                return sid;
        }
        catch (Exception ex)
        {
            Log.Warn("[DeviceId] Benutzer-SID nicht lesbar", ex);
        }

        try
        {
            // The prefix follows the same scheme as the machine fallback.
            return "user:" + Environment.UserName;
        }
        catch
        {
            return "unbekannt";
        }
    }
}
