/*
 * Hybrid encryption: a fresh AES-256 CBC key and IV encrypt the data, and a buffer holding the key
 * length, key and IV is encrypted with an RSA PEM key using OAEP-SHA256. HybridDecrypt reads the
 * same buffer layout with the private key, so both methods must keep the layout and cipher
 * settings in step.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalteTra.Utils
{


    public class RSAEncryption
    {
        public static (byte[], byte[]) HybridEncrypt(byte[] data, string publicKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey.ToCharArray());

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.GenerateKey();
            aes.GenerateIV();

            // Encrypt data using AES
            byte[] encryptedData;
            using (var encryptor = aes.CreateEncryptor())
            {
                encryptedData = encryptor.TransformFinalBlock(data, 0, data.Length);
            }

            // Encrypt AES key and IV using RSA
            byte[] keyAndIV = new byte[aes.Key.Length + aes.IV.Length + 4]; // 4 bytes for key length
            Array.Copy(BitConverter.GetBytes(aes.Key.Length), 0, keyAndIV, 0, 4);
            Array.Copy(aes.Key, 0, keyAndIV, 4, aes.Key.Length);
            Array.Copy(aes.IV, 0, keyAndIV, 4 + aes.Key.Length, aes.IV.Length);

            // With a 2048-bit key, OAEP-SHA256 can carry up to 256 - 66 = 190 bytes, so the
            // 52-byte buffer fits.
            byte[] encryptedKey = rsa.Encrypt(keyAndIV, RSAEncryptionPadding.OaepSHA256);

            return (encryptedData, encryptedKey);
        }

        public static byte[] HybridDecrypt(byte[] encryptedData, byte[] encryptedKey, string privateKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKey.ToCharArray());

            byte[] keyAndIV = rsa.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA256);
            // The key length comes from the buffer, but the IV is always taken as the 16 bytes
            // that follow the key.
            int keyLength = BitConverter.ToInt32(keyAndIV, 0);
            byte[] key = new byte[keyLength];
            byte[] iv = new byte[16]; // AES block size is 128 bits = 16 bytes

            Array.Copy(keyAndIV, 4, key, 0, keyLength);
            Array.Copy(keyAndIV, 4 + keyLength, iv, 0, 16);

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
        }
    }
}
