using System.Security.Cryptography;
using System.Text;

namespace TorroZo.Common;

/// <summary>
/// The hex is upper-case, so a lower-case stored digest matches only under a case-insensitive
/// compare.
/// </summary>
public static class EncryptHelper
{
    // The MD5 digest of the text's UTF-8 bytes, as 32 upper-case hex digits (how the 2017 user records keep
    // their passwords).
    public static string MD5Encrypt(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
