/*
 * Wraps RSA with PKCS#1 v1.5 padding around the inherited helpers: keys travel as hex strings of
 * PKCS#1 DER bytes, and ciphertext travels as Base64. The string Encrypt gzip-compresses text with
 * a length header before encrypting, and Decrypt undoes both steps, so the two must be used as a
 * pair. DecryptToBytes skips decompression for raw payloads such as a wrapped key. Failures are
 * caught and reported as an empty string or null.
 */
namespace Evritor.WESU;

using System;
using System.Security.Cryptography;

// This class deals with RSA asymmetric encryption, a little complex dealing with binary/hex/base64/character formatting with keys, cipher text, and plain text.

internal class WESUAsymetricEncryption : WESUCompressDecompress
{
    private int _keySize = 4096;

    public void GenerateRSAKeyPair(out byte[] privateKeyBytes, out byte[] publicKeyBytes)
    {
        using (RSA rsa = RSA.Create(_keySize))
        {
            // Export the key pair to bytes
            privateKeyBytes = rsa.ExportRSAPrivateKey();
            publicKeyBytes = rsa.ExportRSAPublicKey();
        }
    }


    public static void DisplayKeyPair(byte[] privateKey, byte[] publicKey)
    {
        Console.WriteLine("RSA Private key:");
        Console.WriteLine(BitConverter.ToString(privateKey).Replace("-", ""));

        Console.WriteLine("RSA Public key:");
        Console.WriteLine(BitConverter.ToString(publicKey).Replace("-", ""));
    }

    /// <summary>
    /// The plaintext must fit in one RSA block. For the 4096-bit keys made here that is 512 bytes
    /// minus 11 of padding, so at most 501 bytes; anything larger throws and comes back as "".
    /// </summary>
    public string Encrypt(byte[] bPlainText, string sPublicKey)
    {
        try
        {
            using var provider = new RSACryptoServiceProvider();
            provider.ImportRSAPublicKey(ConvertHexStringToBytes(sPublicKey), out _);
            byte[] cypherBytes = provider.Encrypt(bPlainText, RSAEncryptionPadding.Pkcs1);
            return WESUCompressDecompress.ConvertBinaryToBase64String(cypherBytes);
        }
        catch { return ""; };
    }

    public string Encrypt(string sPlainText, string sPublicKey)
    {
        return Encrypt(CompressStringToBytes(sPlainText), sPublicKey);
    }

    public byte[]? DecryptToBytes(string sCypherText, string sPrivateKey)
    {
        byte[]? dataBytes = null;

        try
        {
            using var provider = new RSACryptoServiceProvider();
            provider.ImportRSAPrivateKey(ConvertHexStringToBytes(sPrivateKey), out _);
            dataBytes = provider.Decrypt(ConvertBase64StringtoBinary(sCypherText), RSAEncryptionPadding.Pkcs1);
        }
        catch { };
        return dataBytes;
    }

    /// <summary>
    /// An empty result can mean a failed decryption or an empty original text, and callers cannot
    /// tell them apart.
    /// </summary>
    public string Decrypt(string sCypherText, string sPrivateKey)
    {
        try
        {
            byte[]? dataBytes = DecryptToBytes(sCypherText, sPrivateKey);
            if (null == dataBytes) { return ""; }
            return DecompressStringFromBytes(dataBytes);
        }
        catch { return ""; }
    }

}
