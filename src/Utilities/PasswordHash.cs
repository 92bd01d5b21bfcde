/*
 * Password hashes as the users table stores them: "pbkdf2$<iterations>$<salt>$<hash>" (PBKDF2 with
 * SHA-256 and a random salt, in hex). A stored bare SHA-1 hex, as older users have, still verifies.
 */
using IDEA.Utilities;
using System;
using System.Security.Cryptography;

namespace IDEA.TestExecutive.App.Utilities;

public static class PasswordHash
{
  private const string Prefix = "pbkdf2$";
  private const int Iterations = 100_000;

  public static string Create(string password)
  {
    byte[] salt = RandomNumberGenerator.GetBytes(16);
    byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
    return $"{Prefix}{Iterations}${Convert.ToHexString(salt)}${Convert.ToHexString(hash)}";
  }

  public static bool Verify(string password, string stored)
  {
    if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
    {
      return string.Equals(stored, password.GetSHA1Password().ByteArrayToHexString(false), StringComparison.OrdinalIgnoreCase);
    }

    string[] parts = stored.Split('$');
    byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(parts[2]), int.Parse(parts[1]), HashAlgorithmName.SHA256, 32);
    return CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(parts[3]));
  }
}
