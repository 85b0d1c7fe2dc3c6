/*
 * Checks a signed release description and hashes files so they can be compared with it. Validate
 * verifies an RSA signature with SHA-256 over the raw JSON bytes using the embedded public key.
 * Only then does it deserialize those same bytes, so every field comes from the signed data.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public class Release {
    public string version;
    public string sha256;
    public string monitorHash;
    public string operatorHash;
    public string monitorExe;
    public string operatorExe;
    public string monitorPath;
    public string operatorPath;
    /// <summary>
    /// Returns 64 lowercase hex characters without dashes; for example, the bytes AB 01 become
    /// "ab01".
    /// </summary>
    public static string Hash(string file) {
        using (var f = File.OpenRead(file))
        using (var h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }
    public static Release Validate(byte[] json, byte[] sig) {
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            // Keeps the imported public key out of any persisted key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString("<RSAKeyValue><Modulus>wN3u3bryEAS7UXDQL5eHDtKZg77+YdXCcrNapO0maDEK4tz6v2+x+gv+FFwIiDDewSTXkbM5GG+3yiZ9iwnRV2eHS4g2iQ369t6IStltvjN9OrVh0ZDH9ZOh7iE7t5ZmnUF84St0a0wsFFuoJ/ENd0izUc4na1nAhpdA8sz5RfcUJ1l/RxkB8iJXi74uA6l6GjZx4lYAADVQtq7Yrirm4WGZn4P2yCM4JfIAwLwIS0ls+QGOk3RbZHxsd+jzIQkU09LuuNZG5xAxa5rVJX0NHKdpsjt3ScQ3bS5X2dufmwpmID2pv45gYQYflar0Sr5jLpEWNp4yemKivuZQQxlAfPg2UzU4PZS3rpRCoQSbsSQE37kG4GcI+DLYEIcbf3odWWQA55XzZiomWMoqFsAvB0Fp8P9zSNTEr6k1cAhuQoSo2v/DZDDFHYDIQ5TXtHszgIp8an7fo0WPGKqAGTizIwWXbAW+BmGwXS9cfKXwWgGeDOkUHbuluBczxXsRsDJH</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            // A signature mismatch throws before any parsing happens.
            if (!rsa.VerifyData(json, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("版本签名错误，已停止更新。");
        }
        return new JavaScriptSerializer().Deserialize<Release>(System.Text.Encoding.UTF8.GetString(json));
    }
}
