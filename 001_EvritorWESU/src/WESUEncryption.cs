namespace Evritor.WESU;

using System;
using System.Security.Cryptography;


// This class handles the encryption of data using a hybrid approach, combining asymmetric and symetric encryption
// In this hybrid approach, a random AES key (block type) is first generated, then the data is encrypted using Symetric AES-GCM, and the key is encrypted using Asymmetric RSA.
// For the most part, data to be encrypted is in UTF8 text which is converted to UTF8 bytes before encrypting.

internal class WESUEncryption : WESUCompressDecompress
{
    /// <summary>
    /// Output is the RSA-wrapped key, "?", then nonce?cipher?tag. Base64 never contains "?", so
    /// splitting on it is unambiguous.
    /// </summary>
    public static string Encrypt(string sPlainText, string sPublicKey)
    {
        // 32 bytes selects AES-256.
        byte[] bKey = new byte[32];
        RandomNumberGenerator.Fill(bKey);

        WESUAsymetricEncryption asymetricencrypt = new WESUAsymetricEncryption();
        string sKeyEncryptedWithPublicKey = asymetricencrypt.Encrypt(bKey, sPublicKey);
        // The key could not be wrapped (for example a malformed public key), so nothing could decrypt the text.
        if (sKeyEncryptedWithPublicKey.Length == 0) { return ""; }

        WESUSymetricEncryption symetricencrypt = new WESUSymetricEncryption();
        string sPlainTextEncrypted = symetricencrypt.Encrypt(sPlainText, bKey);

        return sKeyEncryptedWithPublicKey + "?" + sPlainTextEncrypted;
    }

    // Note: that this function cannot decrypt a CypherText which lacks all the expected fields
    // due to any intentional tampering:  it just returns "", since there is no information about what the tampering actually was.
    public static string Decrypt(string sCypherText, string sPrivateKey)
    {
        // Needs the key field plus at least one more. The fields after the first are rejoined with
        // "?", and the symmetric step reads only the first three.
        string[] sFields = sCypherText.Split("?");
        if (sFields.Length > 1)
        {
            WESUAsymetricEncryption asymetricencrypt = new WESUAsymetricEncryption();
            // A null key means the RSA unwrap failed. Exceptions from the symmetric step, such as
            // a tag mismatch, propagate to the caller.
            byte[]? bKey = asymetricencrypt.DecryptToBytes(sFields[0], sPrivateKey);
            if (null != bKey)
            {
                WESUSymetricEncryption symetricencrypt = new WESUSymetricEncryption();
                string sCipherTextWithNonceAndTag = "";
                for (int index = 1; index < sFields.Length; ++index) { sCipherTextWithNonceAndTag = sCipherTextWithNonceAndTag + sFields[index] + "?"; }
                return symetricencrypt.Decrypt(sCipherTextWithNonceAndTag, bKey);
            }
        }
        return "";
    }
}
