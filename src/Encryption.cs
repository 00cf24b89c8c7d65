using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class Encryption
{
    // AES-256-CBC with PKCS7 padding. The key is the SHA-256 of the key text; the token is
    // Base64 of the 16-byte IV followed by the cipher text of the UTF-8 plain text.
    public static string Decrypt(string CipherText, string Key)
    {
        byte[] Data = Convert.FromBase64String(CipherText.Replace(" ", "+"));
        using (Aes AesObj = Aes.Create())
        using (SHA256 Sha = SHA256.Create())
        {
            AesObj.Key = Sha.ComputeHash(Encoding.UTF8.GetBytes(Key));
            byte[] IV = new byte[16];
            Array.Copy(Data, IV, 16);
            AesObj.IV = IV;
            using (ICryptoTransform Decryptor = AesObj.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(Decryptor.TransformFinalBlock(Data, 16, Data.Length - 16));
            }
        }
    }
}
