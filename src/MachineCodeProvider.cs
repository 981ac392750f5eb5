/*
 * The machine code shown in the licence dialog: a SHA-256 of this machine's name, the user and
 * the OS version, so it stays the same between runs on one machine. Shown as the first 16 bytes in
 * hex groups of four characters, for example 1A2B-3C4D-....
 */
using System.Security.Cryptography;
using System.Text;

namespace WpfApp1;

internal static class MachineCodeProvider
{
    public static string GetMachineCode()
    {
        var identity = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}";
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)), 0, 16);
        return string.Join("-", hex.Chunk(4).Select(group => new string(group)));
    }
}
