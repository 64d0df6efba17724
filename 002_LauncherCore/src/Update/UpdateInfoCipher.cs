using System.Security.Cryptography;
using System.Text;

namespace Launcher.Core.Update;

/// <summary>
/// The update.info file format: the manifest text in UTF-8, encrypted with AES-256-CBC under a
/// random IV and signed with HMAC-SHA256. Layout: IV (16 bytes), ciphertext, tag (32 bytes) over
/// IV and ciphertext. The keys are part of the format, shared by the generator and the launcher.
/// </summary>
internal static class UpdateInfoCipher
{
    private const int IvSize = 16;
    private const int TagSize = 32;
    private static readonly byte[] EncryptionKey = SHA256.HashData(Encoding.UTF8.GetBytes("DrataLix update.info cifrado v1"));
    private static readonly byte[] SigningKey = SHA256.HashData(Encoding.UTF8.GetBytes("DrataLix update.info firma v1"));

    public static byte[] Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        aes.GenerateIV();
        var plain = Encoding.UTF8.GetBytes(text);
        byte[] cipher;
        using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        var body = aes.IV.Concat(cipher).ToArray();
        using var hmac = new HMACSHA256(SigningKey);
        return body.Concat(hmac.ComputeHash(body)).ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException for a file that is too short or whose tag does not match, so a
    /// damaged or foreign file is never decrypted.
    /// </summary>
    public static string Decrypt(byte[] data)
    {
        if (data.Length < IvSize + 16 + TagSize) throw new InvalidDataException("update.info está incompleto o dañado.");
        var bodyLength = data.Length - TagSize;
        using (var hmac = new HMACSHA256(SigningKey))
        {
            var expected = hmac.ComputeHash(data, 0, bodyLength);
            if (!CryptographicOperations.FixedTimeEquals(expected, data.AsSpan(bodyLength)))
                throw new InvalidDataException("update.info está dañado o no fue generado para este launcher.");
        }
        using var aes = Aes.Create();
        aes.Key = EncryptionKey;
        aes.IV = data.Take(IvSize).ToArray();
        using var decryptor = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, IvSize, bodyLength - IvSize));
    }
}
