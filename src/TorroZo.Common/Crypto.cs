using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TorroZo.Common;

public enum PasswordVerificationResult
{
    Failed,
    Success,
    SuccessRehashNeeded
}

// Password hashes in the format of ASP.NET Core Identity's default hasher (version 3): base64 of 0x01, then
// the PBKDF2 function (0 HMAC-SHA1, 1 HMAC-SHA256, 2 HMAC-SHA512), the iteration count and the salt length
// as big-endian 32-bit numbers, then the salt and the derived key.
public static class Crypto
{
    /// <summary>
    /// A hash made with fewer iterations still verifies, but as SuccessRehashNeeded.
    /// </summary>
    private const int Iterations = 100_000;
    private const int SaltLength = 16;
    private const int KeyLength = 32;
    /// <summary>
    /// One format byte plus three 4-byte numbers: 1 + 12 = 13.
    /// </summary>
    private const int HeaderLength = 13;

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA512, KeyLength);
        // 13 + 16 + 32 = 61 bytes, which gives 84 base64 characters.
        var hash = new byte[HeaderLength + SaltLength + KeyLength];
        hash[0] = 0x01;
        // 2 selects HMAC-SHA512, matching the Pbkdf2 call above.
        BinaryPrimitives.WriteUInt32BigEndian(hash.AsSpan(1), 2);
        BinaryPrimitives.WriteUInt32BigEndian(hash.AsSpan(5), Iterations);
        BinaryPrimitives.WriteUInt32BigEndian(hash.AsSpan(9), SaltLength);
        salt.CopyTo(hash, HeaderLength);
        key.CopyTo(hash, HeaderLength + SaltLength);
        return Convert.ToBase64String(hash);
    }

    // Success when the password gives the hash; SuccessRehashNeeded when the hash used fewer iterations.
    public static PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string password)
    {
        // Decoded bytes never outnumber the base64 characters, so a buffer of the string's length
        // always fits.
        var hash = new byte[hashedPassword.Length];
        if (!Convert.TryFromBase64String(hashedPassword, hash, out var length) || length < HeaderLength ||
            hash[0] != 0x01)
            return PasswordVerificationResult.Failed;
        // An unknown function number maps to default and fails the check below.
        var algorithm = BinaryPrimitives.ReadUInt32BigEndian(hash.AsSpan(1)) switch
        {
            0 => HashAlgorithmName.SHA1,
            1 => HashAlgorithmName.SHA256,
            2 => HashAlgorithmName.SHA512,
            _ => default
        };
        var iterations = BinaryPrimitives.ReadUInt32BigEndian(hash.AsSpan(5));
        var saltLength = BinaryPrimitives.ReadUInt32BigEndian(hash.AsSpan(9));
        // The salt and the key after it must each be at least 16 bytes. Iteration counts above
        // int.MaxValue would turn negative in the casts below.
        if (algorithm == default || iterations is 0 or > int.MaxValue || saltLength < SaltLength ||
            length - HeaderLength - saltLength < SaltLength)
            return PasswordVerificationResult.Failed;
        var salt = hash.AsSpan(HeaderLength, (int)saltLength);
        // The key is whatever follows the salt, so its length comes from the stored hash rather
        // than KeyLength.
        var expected = hash.AsSpan(HeaderLength + (int)saltLength, length - HeaderLength - (int)saltLength);
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, (int)iterations, algorithm, expected.Length);
        // A constant-time compare, so timing does not show how many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            return PasswordVerificationResult.Failed;
        return iterations < Iterations ? PasswordVerificationResult.SuccessRehashNeeded : PasswordVerificationResult.Success;
    }
}
