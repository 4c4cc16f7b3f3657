using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CwDecoder.Core;

/// <summary>
/// Demo period: 7 days counted from the first recorded use.
///
/// The state ("first use / last use") is written in THREE independent copies:
///   - Registry: HKCU\Software\Classes\CLSID\{7B3C1E52-...}\Settings (value Cache)
///   - file %APPDATA%\Microsoft\Windows\Templates\~wrd3a1ff.tmp
///   - file %LOCALAPPDATA%\Microsoft\CLR_v4.0\UsageLogs\cwstt.dat
/// On load, among the copies that authenticate and decrypt, the smallest first-use
/// and the greatest last-use are used, then written back to all three.
/// Each copy is AES-256-CBC encrypted and authenticated with HMAC-SHA256 (encrypt-then-MAC),
/// with keys bound to the MachineGuid.
/// If the system clock is set back more than 10 minutes, the check fails.
/// </summary>
public static class TrialGuard
{
    public const int TrialDays = 7;
    private const string AppSecret = "<APP_SECRET>";
    private const string RegPath = @"Software\Classes\CLSID\{7B3C1E52-4D8A-4F0B-9A6E-2C5D81F0A3B77}\Settings";
    private const string RegValue = "Cache";
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    private static string FileA => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Templates", "~wrd3a1ff.tmp");
    private static string FileB => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "CLR_v4.0", "UsageLogs", "cwstt.dat");

    /// <summary>
    /// Derives the key for one purpose from material NOT stored on disk (MachineGuid
    /// + compile-time secret).
    /// </summary>
    private static byte[] Key(string purpose)
    {
        string mg = "";
        try { mg = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "") as string ?? ""; }
        catch { }
        // Separate keys for "enc" and "mac" come from the same material. If MachineGuid can't be
        // read, the keys differ and existing copies fail their MAC.
        return SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{AppSecret}|{mg}|{purpose}"));
    }

    private static byte[] Encode(long first, long last)
    {
        // Two Int64 tick values. PKCS7 pads the 16 bytes to 32 of ciphertext, so a record is IV 16
        // + 32 + MAC 32 = 80 bytes, which TryDecode requires exactly.
        byte[] plain = new byte[16];
        BitConverter.TryWriteBytes(plain.AsSpan(0, 8), first);
        BitConverter.TryWriteBytes(plain.AsSpan(8, 8), last);
        using Aes aes = Aes.Create();
        aes.Key = Key("enc");
        // A fresh IV on every save.
        aes.GenerateIV();
        byte[] ct = aes.EncryptCbc(plain, aes.IV, PaddingMode.PKCS7);
        byte[] body = new byte[16 + ct.Length];
        aes.IV.CopyTo(body, 0); ct.CopyTo(body, 16);
        // encrypt-then-MAC over IV+ciphertext
        byte[] mac = HMACSHA256.HashData(Key("mac"), body);
        byte[] all = new byte[body.Length + mac.Length];
        body.CopyTo(all, 0); mac.CopyTo(all, body.Length);
        return all;
    }

    private static bool TryDecode(byte[] all, out long first, out long last)
    {
        first = last = 0;
        try
        {
            if (all.Length != 16 + 32 + 32) return false;
            byte[] body = all[..^32];
            byte[] mac = all[^32..];
            byte[] want = HMACSHA256.HashData(Key("mac"), body);
            // The MAC is checked in constant time before any decryption.
            if (!CryptographicOperations.FixedTimeEquals(mac, want)) return false;   // altered: instant fail
            using Aes aes = Aes.Create();
            aes.Key = Key("enc");
            byte[] pt = aes.DecryptCbc(body.AsSpan(16), body.AsSpan(0, 16), PaddingMode.PKCS7);
            if (pt.Length != 16) return false;
            first = BitConverter.ToInt64(pt, 0);
            last = BitConverter.ToInt64(pt, 8);
            // first must be positive and never later than last.
            return first > 0 && last >= first;
        }
        catch { return false; }
    }

    // ---------- copies ----------
    private static byte[][] ReadAll() => new[] { ReadReg(), ReadFile(FileA), ReadFile(FileB) };

    private static void Save(long first, long last)
    {
        byte[] d = Encode(first, last);
        // Each write swallows its own failure, so one unwritable copy doesn't block the others.
        WriteReg(d); WriteFile(FileA, d); WriteFile(FileB, d);
    }

    private static byte[] ReadReg()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            return k?.GetValue(RegValue) as byte[];
        }
        catch { return null; }
    }

    private static void WriteReg(byte[] d)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPath, true);
            k.SetValue(RegValue, d, RegistryValueKind.Binary);
        }
        catch { }
    }

    private static byte[] ReadFile(string p)
    {
        try { return File.Exists(p) ? File.ReadAllBytes(p) : null; } catch { return null; }
    }

    private static void WriteFile(string p, byte[] d)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // Hidden or System attributes are cleared first, because File.WriteAllBytes fails on
            // an existing hidden file.
            if (File.Exists(p)) File.SetAttributes(p, FileAttributes.Normal);
            File.WriteAllBytes(p, d);
            File.SetAttributes(p, FileAttributes.Hidden | FileAttributes.System);
        }
        catch { }
    }

    // ---------- primary logic ----------
    public readonly record struct TrialInfo(TrialStatus Status, double DaysLeft);
    public enum TrialStatus { Ok, Expired, ClockTampered, DataTampered }

    /// <summary>
    /// Reads the encrypted copies and uses the most PERMISSIVE state among those that
    /// authenticate and decrypt (smallest first-use, greatest last-use). Copies that fail
    /// are ignored; if copies exist but none is valid, the data is reported as tampered.
    /// </summary>
    public static TrialInfo Check()
    {
        var now = DateTime.UtcNow;
        var valid = new System.Collections.Generic.List<(long first, long last)>();
        bool anyCopyRead = false, anyAltered = false;
        // Missing copies are skipped. A copy that is present but fails decoding marks the data as
        // altered, but valid copies still win.
        foreach (byte[] raw in ReadAll())
        {
            if (raw == null) continue;
            anyCopyRead = true;
            if (TryDecode(raw, out long f, out long l)) valid.Add((f, l));
            else anyAltered = true;   // a copy that fails authentication or validation
        }

        long first, last;
        if (valid.Count == 0)
        {
            // A copy existed but no valid one remains: tampered data — trial blocked.
            if (anyCopyRead) return new TrialInfo(TrialStatus.DataTampered, 0);
            // No copy at all counts as first use now.
            first = last = now.Ticks;   // nothing on disk: first use
        }
        else
        {
            first = valid.Min(r => r.first);
            last = valid.Max(r => r.last);
        }

        // clock set back significantly relative to the last known use: fail
        if (now.Ticks < last - ClockTolerance.Ticks)
        {
            // Saved even on failure, so the merged state survives.
            Save(first, last);     // keep last = most permissive value for future checks
            return new TrialInfo(TrialStatus.ClockTampered, 0);
        }
        if (now.Ticks > last) last = now.Ticks;   // advances only forward
        Save(first, last);         // rewrite all copies with the merged state

        // Example: first use 3 days before now gives used = 3.0 and 4.0 days left. Zero or less
        // means expired.
        double used = new TimeSpan(last - first).TotalDays;
        double left = TrialDays - used;
        return left <= 0 ? new TrialInfo(TrialStatus.Expired, 0) : new TrialInfo(TrialStatus.Ok, left);
    }

    public static string Message(TrialInfo t) => t.Status switch
    {
        TrialStatus.Expired =>
            $"The {TrialDays}-day DEMO version has expired.\n" +
            "To continue using CW STATION, you need to purchase the full version",
        TrialStatus.ClockTampered =>
            "A system date change has been detected.\nThe DEMO version cannot be used.",
        TrialStatus.DataTampered =>
            "The DEMO license data appears to be corrupted.\nThe DEMO version cannot be used.",
        _ => "",
    };
}
