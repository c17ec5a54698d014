using System;
using System.Security.Cryptography;
using System.Text;

namespace Base;

public class Encryptor
{
    public static Encryptor Instance = new Encryptor();

    /// <summary>
    /// Hashes a password as the client does: SHA-256 of its UTF-8 bytes as 64 hex digits.
    /// </summary>
    public string Encrypt(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
