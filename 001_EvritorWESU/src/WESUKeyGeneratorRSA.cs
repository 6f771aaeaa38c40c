/*
 * Creates one 4096-bit RSACryptoServiceProvider per instance and uses it for XML key export,
 * SHA-256 signing and verification. Each sign or verify call first loads the given XML key into
 * that shared provider, replacing the generated pair. Calling GenerateRSAKeyPair afterwards
 * therefore exports the imported key, not the generated one.
 */
namespace Evritor.WESU;

using System;
using System.Security.Cryptography;
using System.Text;

// Class for generating RSA key pairs, and signing & verifying data with them.

internal class WESUKeyGeneratorRSA
{
    private readonly RSACryptoServiceProvider _rsa;
    private int _RSA_KeySize = 4096;

    public WESUKeyGeneratorRSA() { _rsa = new RSACryptoServiceProvider(_RSA_KeySize); }


    public void GenerateRSAKeyPair(out string privateKey, out string publicKey)
    {
        // true includes the private parameters, while false gives only the modulus and exponent.
        privateKey = _rsa.ToXmlString(true);
        publicKey = _rsa.ToXmlString(false);
    }

    public void DisplayKeyPair(string privateKey, string publicKey)
    {
        Console.WriteLine("RSA Private key:");
        Console.WriteLine(privateKey);

        Console.WriteLine("RSA Public key:");
        Console.WriteLine(publicKey);
    }


    public void ImportPublicOrPrivateKey(string publicOrPrivateKey) { _rsa.FromXmlString(publicOrPrivateKey); }

    public byte[] SignWithPublicOrPrivateKey(byte[] dataBytes, string publicOrPrivateKey)
    {
        _rsa.FromXmlString(publicOrPrivateKey);
        return _rsa.SignData(dataBytes, CryptoConfig.MapNameToOID("SHA256"));
    }

    public byte[] SignWithPublicOrPrivateKey(string sDataString, string publicOrPrivateKey)
    {
        return SignWithPublicOrPrivateKey(Encoding.UTF8.GetBytes(sDataString), publicOrPrivateKey);
    }



    public bool VerifyWithPublicOrPrivateKey(byte[] dataBytes, byte[] signatureBytes, string publicOrPrivateKey)
    {
        _rsa.FromXmlString(publicOrPrivateKey);
        return _rsa.VerifyData(dataBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
    }

    /// <summary>
    /// The signature is expected in Base64, but SignWithPublicOrPrivateKey returns raw bytes, so
    /// the signer must Base64-encode them. A malformed string throws FormatException.
    /// </summary>
    public bool VerifyWithPublicOrPrivateKey(string sDataString, string sSignature, string publicOrPrivateKey)
    {
        return VerifyWithPublicOrPrivateKey(Encoding.UTF8.GetBytes(sDataString), Convert.FromBase64String(sSignature), publicOrPrivateKey);
    }
}
