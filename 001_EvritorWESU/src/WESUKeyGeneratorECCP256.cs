namespace Evritor.WESU;

using System;
using System.IO;
using System.Security.Cryptography;

// Class for generating ECC P256 key pairs, and signing & verifying data with them.

internal class WESUKeyGeneratorECCP256
{
    /// <summary>
    /// One key per instance. Each call to GenerateNistP256KeyPair exports this same pair, and
    /// ImportP256PublicKey replaces it.
    /// </summary>
    private readonly ECDsa _ecdsa;

    public WESUKeyGeneratorECCP256() { _ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256); }

    /// <summary>
    /// The private key is SEC1 ECPrivateKey DER and the public key is SubjectPublicKeyInfo DER.
    /// These are the formats the static sign and verify methods import.
    /// </summary>
    public void GenerateNistP256KeyPair(out byte[] privateKey, out byte[] publicKey)
    {
        // Export the key pair to bytes
        privateKey = _ecdsa.ExportECPrivateKey();
        publicKey = _ecdsa.ExportSubjectPublicKeyInfo();
    }

    public static string ConvertKeyBytesToString(byte[] Key) { return BitConverter.ToString(Key).Replace("-", ""); }
    public static byte[] ConvertHexStringToBytes(string sKey) { return Convert.FromHexString(sKey); }

    public static void DisplayKeyPair(byte[] privateKey, byte[] publicKey)
    {
        Console.WriteLine("ECDSA Private key:");
        Console.WriteLine(BitConverter.ToString(privateKey).Replace("-", ""));

        Console.WriteLine("ECDSA Public key:");
        Console.WriteLine(BitConverter.ToString(publicKey).Replace("-", ""));
    }

    /// <summary>
    /// Expects PEM text bytes, unlike the DER used elsewhere. It always returns true, and failures
    /// throw instead.
    /// </summary>
    public bool ImportP256PublicKey(byte[] publicKeyBytes)
    {
        using var reader = new StreamReader(new MemoryStream(publicKeyBytes));

        // Read the entire stream content as PEM-encoded text
        string pemKey = reader.ReadToEnd();
        _ecdsa.ImportFromPem(pemKey);
        return true;
    }

    /// <summary>
    /// hash is signed as given, so the caller must hash the data first. The result is r followed by
    /// s, 64 bytes for P-256.
    /// </summary>
    public static byte[] SignWithPrivateKey(byte[] hash, byte[] privateKey)
    {
        // Create a new ECDsa object
        using (ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            // Import the private key into the ECDsa object
            ecdsa.ImportECPrivateKey(privateKey, out _);

            // Sign the hash using the private key
            return ecdsa.SignHash(hash);
        }
    }

    public byte[] SignWithPrivateKey(string sHash, string sPrivateKey)
    {
        return SignWithPrivateKey(ConvertHexStringToBytes(sHash), ConvertHexStringToBytes(sPrivateKey));
    }

    /// <summary>
    /// A malformed public key throws instead of returning false.
    /// </summary>
    public static bool VerifyWithP256PublicKey(byte[] hash, byte[] signature, byte[] publicKey)
    {
        // Create a new ECDsa object with the default provider
        using (ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            // Import the public key into the ECDsa object
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);

            // Verify the signature using the public key
            return ecdsa.VerifyHash(hash, signature);
        }
    }

    /// <summary>
    /// All three arguments are hex, so the byte signature from SignWithPrivateKey must be
    /// hex-encoded first.
    /// </summary>
    public static bool VerifyWithP256PublicKey(string sHash, string sSignature, string sPublicKey)
    {
        return VerifyWithP256PublicKey(ConvertHexStringToBytes(sHash), ConvertHexStringToBytes(sSignature), ConvertHexStringToBytes(sPublicKey));
    }
}
