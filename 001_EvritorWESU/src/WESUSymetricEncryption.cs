/*
 * Encrypts text with AES-GCM after gzip compression and packs the nonce, ciphertext and tag as
 * three Base64 fields joined by '?'. Decrypt splits that string and reverses the steps. Base64
 * never contains '?', so the split is unambiguous.
 */
namespace Evritor.WESU;

using System;
using System.IO.Compression;
using System.Security.Cryptography;

// A class to handle AES-GCM encryption of compressed text.

internal class WESUSymetricEncryption : WESUCompressDecompress
{
    private const int _nonceLength = 12;
    private const int _tagLength = 16;

    public string Encrypt(string sPlainText, byte[] bKey)
    {
        string sCipherText = "";
        // The key must be 16, 24 or 32 bytes, or AesGcm throws; nothing here catches it.
        using (var aesGcm = new AesGcm(bKey, _tagLength))
        {
            // A fresh random 12-byte nonce on each call keeps repeated encryptions with one key
            // from reusing a nonce.
            byte[] nonceBytes = new byte[_nonceLength];
            RandomNumberGenerator.Fill(nonceBytes);

            byte[] plaintextBytes = CompressStringToBytes(sPlainText);
            byte[] ciphertextBytes = new byte[plaintextBytes.Length];
            byte[] tag = new byte[_tagLength];
            aesGcm.Encrypt(nonceBytes, plaintextBytes, ciphertextBytes, tag);

            // Clear the plaintext from memory
            CryptographicOperations.ZeroMemory(plaintextBytes);

            string sNonce = WESUCompressDecompress.ConvertBinaryToBase64String(nonceBytes);
            string sCipher = WESUCompressDecompress.ConvertBinaryToBase64String(ciphertextBytes);
            string sTag = WESUCompressDecompress.ConvertBinaryToBase64String(tag);
            sCipherText = sNonce + "?" + sCipher + "?" + sTag;
        }

        return sCipherText;
    }

    public string Decrypt(string sCipherTextWithNonceAndTag, byte[] bKey)
    {
        string sPlainText = "";
        string[] sFields = sCipherTextWithNonceAndTag.Split("?");
        // Fewer than three fields returns "". Fields after the third, such as an empty one after a
        // trailing '?', are ignored.
        if (sFields.Length > 2)
        {
            using (var aesGcm = new AesGcm(bKey, _tagLength))
            {
                byte[] nonceBytes = ConvertBase64StringtoBinary(sFields[0]);
                byte[] ciphertextBytes = ConvertBase64StringtoBinary(sFields[1]);
                byte[] tag = ConvertBase64StringtoBinary(sFields[2]);
                var plaintextBytes = new byte[ciphertextBytes.Length];
                // A wrong key or an altered field makes the tag check throw
                // CryptographicException, which propagates to the caller.
                aesGcm.Decrypt(nonceBytes, ciphertextBytes, tag, plaintextBytes);
                sPlainText = DecompressStringFromBytes(plaintextBytes);
            }
        }

        return sPlainText;
    }

}
