using System;
using System.Security.Cryptography;

namespace CalteTra.Utils
{
    /// <summary>
    /// RSA 加密工具类
    /// </summary>
    public class RSAEncryption
    {
        /// <summary>
        /// 采用 RSA + AES 混合加密机制进行加密
        /// </summary>
        /// <param name="data">需要加密的原始字节数据</param>
        /// <param name="publicKey">PEM 公钥（由前端请求时提供）</param>
        /// <returns>返回一个元组：EncryptedData（AES 加密后的数据）和 EncryptedKey（RSA 加密后的 AES Key 和 IV）</returns>
        public static (byte[] EncryptedData, byte[] EncryptedKey) HybridEncrypt(byte[] data, string publicKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey.ToCharArray());

            // 1. 随机生成 AES 密钥和初始化向量
            using var aes = Aes.Create();
            // A fresh key and IV on every call, so the same data encrypts differently each time.
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.GenerateKey();
            aes.GenerateIV();

            // 2. 使用 AES 加密实际数据
            byte[] encryptedData;
            using (var encryptor = aes.CreateEncryptor())
            {
                // PKCS7 pads to the next multiple of 16 bytes: 20 bytes of input give 32, and 32
                // give 48.
                encryptedData = encryptor.TransformFinalBlock(data, 0, data.Length);
            }

            // 3. 使用 RSA 加密 AES 密钥和 IV
            // 组合 Key 和 IV 到一个字节数组

            int keyLength = aes.Key.Length;
            // Layout is a 4-byte key length, then the key, then the IV: 4 + 32 + 16 = 52 bytes.
            // BitConverter uses the machine's byte order.
            byte[] keyIvBytes = new byte[keyLength + aes.IV.Length + 4];
            Array.Copy(BitConverter.GetBytes(keyLength), 0, keyIvBytes, 0, 4); // 保留长度防止解析混乱
            Array.Copy(aes.Key, 0, keyIvBytes, 4, keyLength);
            Array.Copy(aes.IV, 0, keyIvBytes, 4 + keyLength, aes.IV.Length);

            // OAEP with SHA-256 limits the plaintext to the key size minus 66 bytes. For a
            // 2048-bit key that is 190 bytes, so 52 fits.
            var encryptedKey = rsa.Encrypt(keyIvBytes, RSAEncryptionPadding.OaepSHA256);

            return (encryptedData, encryptedKey);
        }

        /// <summary>
        /// 采用 RSA + AES 混合解密机制进行解密
        /// </summary>
        /// <param name="encryptedData">AES 加密后的数据</param>
        /// <param name="encryptedKey">RSA 加密后的 AES Key 和 IV</param>
        /// <param name="privateKey">PEM 私钥字符串（内存中加载的后台私钥）</param>
        /// <returns>解密后的明文数据</returns>
        public static byte[] HybridDecrypt(byte[] encryptedData, byte[] encryptedKey, string privateKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKey.ToCharArray());

            // 1. 使用 RSA 解密获取 AES 密钥和 IV
            var keyIvBytes = rsa.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA256);

            // 解析 Key 和 IV
            int keyLength = BitConverter.ToInt32(keyIvBytes, 0);
            byte[] key = new byte[keyLength];
            // Must match the 128-bit block size used by HybridEncrypt. The length prefix covers
            // only the key.
            byte[] iv = new byte[16]; // AES 向量长度固定 128bit = 16 bytes
            Array.Copy(keyIvBytes, 4, key, 0, keyLength);
            Array.Copy(keyIvBytes, 4 + keyLength, iv, 0, 16);

            // 2. 使用恢复的参数解密
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // Assigning Key resets KeySize to the key's actual length.
            aes.Key = key;
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
        }
    }
}
