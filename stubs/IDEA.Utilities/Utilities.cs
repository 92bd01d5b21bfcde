// Stand-in for the maker's IDEA.Utilities helpers: SHA-1 password hashing and SecureString decoding.
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace IDEA.Utilities;

public static class HashExtensions
{
    public static byte[] GetSHA1Password(this string password) => SHA1.HashData(Encoding.UTF8.GetBytes(password ?? ""));

    public static string ByteArrayToHexString(this byte[] bytes, bool upperCase)
    {
        var hex = Convert.ToHexString(bytes);
        return upperCase ? hex : hex.ToLowerInvariant();
    }
}

public static class SecurePasswordDecoder
{
    public static string ToUnsecureString(SecureString securePassword)
    {
        if (securePassword is null) return "";
        var ptr = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
        try { return Marshal.PtrToStringUni(ptr) ?? ""; }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
    }
}
