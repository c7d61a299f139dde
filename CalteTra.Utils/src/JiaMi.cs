/*
 * Provides fixed-suffix hashing and reversible string encryption. The hash methods append a fixed
 * suffix to their inputs and return an uppercase hex MD5 of 32 characters. EncryptStrByHash
 * derives a 16-character key from an HMAC-SHA1 keyed by the input plus a suffix. It encrypts the
 * input with Rijndael, using that key as both key and IV, and puts the key in front of the result.
 * DecrypStrByHash reads the key back from the first 16 characters to reverse this.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalteTra.Utils;

public class JiaMi
{
  public string Pwd(string str)
  {
    return Md5Hash(str + "PWD_SALT_PLACEHOLDER");
  }

  /// <summary>
  /// Token and WxToken append the same suffix and differ only in which values are concatenated in
  /// front of it.
  /// </summary>
  public string Token(string Phone, string Pwd, string TokenPassTime)
  {
    return Md5Hash(Phone + Pwd + TokenPassTime + "TOKEN_SALT_PLACEHOLDER");
  }

  public string WxToken(string openid, string session_key,string now)
  {
    return Md5Hash(openid + session_key + now + "TOKEN_SALT_PLACEHOLDER");
  }

  public string LoginCode(string Phone, string Pwd, string TokenPassTime)
  {
    return Md5Hash(Phone + Pwd + TokenPassTime + "LOGIN_CODE_SALT_PLACEHOLDER");
  }

  public string Pic(string str)
  {
    return Md5Hash(str + "PIC_SALT_PLACEHOLDER");
  }

  public string RedCode(string str)
  {
    return Md5Hash(str + "RED_CODE_SALT_PLACEHOLDER");
  }

  private static string Md5Hash(string input)
  {
    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
    // The output is computed from the bytes that Encoding.Default gives for the concatenated
    // string.
    byte[] data = md5.ComputeHash(Encoding.Default.GetBytes(input));
    StringBuilder sb = new StringBuilder();
    for (int i = 0; i < data.Length; i++)
    {
      // Each of the 16 bytes becomes two hex digits, which are uppercased below, for 32 characters
      // in all.
      sb.Append(data[i].ToString("x2"));
    }
    return sb.ToString().ToUpper();
  }

  public string EncryptStrByHash(string src)
  {
    // A null src throws here, while an empty one returns "".
    if (src.Length == 0) return "";
    byte[] StrKeyByHashInt = System.Text.Encoding.ASCII.GetBytes((src + "HASH_KEY_SALT_PLACEHOLDER").ToCharArray());
    byte[] data = new byte[20];
    HMACSHA1 hmacsha1 = new HMACSHA1(StrKeyByHashInt);
    CryptoStream cryptoStreamHmacsha1 = new CryptoStream(Stream.Null, hmacsha1, CryptoStreamMode.Write);
    try
    {
      // The HMAC runs over 20 zero bytes, so the derived key depends only on src. The same input
      // always gives the same output.
      cryptoStreamHmacsha1.Write(data, 0, data.Length);
    }
    finally
    {
      cryptoStreamHmacsha1.Close();
    }
    // The 20-byte hash is 28 base64 characters, and the first 16, as ASCII bytes, form a 128-bit
    // key.
    string key = Convert.ToBase64String(hmacsha1.Hash).Substring(0, 16);
    byte[] StrKeyByAesInt = System.Text.Encoding.ASCII.GetBytes(key.ToCharArray());
    // Characters outside ASCII are encoded as '?', so they do not survive the round trip.
    byte[] srcByte = System.Text.Encoding.ASCII.GetBytes(src.ToCharArray());
    byte[] SrcEncryByte = new byte[0];
    MemoryStream memoryStreamAes = new MemoryStream();
    RijndaelManaged rijndaelManaged = new RijndaelManaged();
    cryptoStreamHmacsha1 = new CryptoStream(memoryStreamAes, rijndaelManaged.CreateEncryptor(StrKeyByAesInt, StrKeyByAesInt), CryptoStreamMode.Write);
    try
    {
      cryptoStreamHmacsha1.Write(srcByte, 0, srcByte.Length);
      cryptoStreamHmacsha1.FlushFinalBlock();
      SrcEncryByte = memoryStreamAes.ToArray();
    }
    finally
    {
      memoryStreamAes.Close();
      cryptoStreamHmacsha1.Close();
    }
    // A 5-character input pads to one 16-byte block, which is 24 base64 characters, so the output
    // is 16 + 24 = 40 characters.
    return key + Convert.ToBase64String(SrcEncryByte);
  }

  public string DecrypStrByHash(string src)
  {
    // 40 characters is the shortest output EncryptStrByHash can produce, so anything shorter
    // returns "".
    if (src.Length < 40) return "";
    byte[] DecrypSrc = Convert.FromBase64String(src.Substring(16));
    byte[] StrKeyByAesInt = System.Text.Encoding.ASCII.GetBytes(src.Substring(0, 16).ToCharArray());
    // The buffer is sized to the ciphertext, which is at least as long as the plaintext. The loop
    // stops when the stream ends, and the unused tail stays zero.
    byte[] DestrByte = new byte[DecrypSrc.Length];
    RijndaelManaged rijndaelManaged = new RijndaelManaged();
    MemoryStream memoryStreamAes = new MemoryStream(DecrypSrc);
    CryptoStream cryptoStreamHmacsha1 = new CryptoStream(memoryStreamAes, rijndaelManaged.CreateDecryptor(StrKeyByAesInt, StrKeyByAesInt), CryptoStreamMode.Read);
    try
    {
      int total = 0, n;
      while (total < DestrByte.Length && (n = cryptoStreamHmacsha1.Read(DestrByte, total, DestrByte.Length - total)) > 0)
        total += n;
    }
    finally
    {
      memoryStreamAes.Close();
      cryptoStreamHmacsha1.Close();
    }
    StringBuilder stringBuilder = new StringBuilder();
    for (int i = 0; i < DestrByte.Length; i++)
    {
      // Zero bytes, including the unused tail, are dropped, and each remaining byte maps straight
      // to a char to mirror the ASCII encoding.
      if (DestrByte[i] > 0)
        stringBuilder.Append((char)DestrByte[i]);
    }
    return stringBuilder.ToString();
  }

  /// <summary>
  /// Returns only the ciphertext, without the leading key, so DecrypStrByHash cannot reverse it on
  /// its own. Empty input gives "".
  /// </summary>
  public string ReEncryptStrByHash(string s)
  {
    string encStr = EncryptStrByHash(s);
    if (encStr.Length <= 16)
    {
      return "";
    }
    return encStr.Substring(16);
  }
}
