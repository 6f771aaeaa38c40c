/*
 * Round-trips text through WESUEncryption with an RSA pair from WESUAsymetricEncryption and checks
 * how each layer fails. The cypher text is a row of '?'-separated fields, which the tests split to
 * drop fields, flip a bit in the tag and feed the symmetric part on its own. Two failure styles
 * show: bad keys and short input give an empty string, while a changed tag or a wrong AES key
 * throws CryptographicException.
 */
using System.Security.Cryptography;
using Evritor.WESU;

namespace Tests;

// Job 12: the hybrid RSA and AES-GCM encryption and its parts.
public class EncryptionTests
{
    static (string Private, string Public) RsaKeyPair()
    {
        var asymetric = new WESUAsymetricEncryption();
        asymetric.GenerateRSAKeyPair(out byte[] privateKey, out byte[] publicKey);
        // The keys travel as hex strings, the form that Encrypt and Decrypt take.
        return (asymetric.ConvertKeyBytesToHexString(privateKey), asymetric.ConvertKeyBytesToHexString(publicKey));
    }

    [Fact]
    public void Encrypt_ThenDecryptWithThePrivateKey_GivesTheText()
    {
        (string privateKey, string publicKey) = RsaKeyPair();
        // A '?', the field separator, a newline, accented letters and 5000 more characters check
        // that such text survives the round trip.
        string text = "metrics ? with a separator\nand ünïcode " + new string('x', 5000);

        string cypherText = WESUEncryption.Encrypt(text, publicKey);

        Assert.DoesNotContain("metrics", cypherText);
        Assert.Equal(text, WESUEncryption.Decrypt(cypherText, privateKey));
    }

    [Fact]
    public void Decrypt_RefusesMissingFieldsWrongKeysAndTampering()
    {
        (string privateKey, string publicKey) = RsaKeyPair();
        (string otherPrivateKey, _) = RsaKeyPair();
        var asymetric = new WESUAsymetricEncryption();
        string cypherText = WESUEncryption.Encrypt("secret", publicKey);
        string[] parts = cypherText.Split('?');
        byte[] tag = Convert.FromBase64String(parts[3]);
        // One bit of the tag's first byte is flipped, which authenticated decryption must refuse.
        tag[0] ^= 1;

        // The first field alone is too few fields, so the result is empty.
        Assert.Equal("", WESUEncryption.Decrypt(parts[0], privateKey));
        Assert.Equal("secret", asymetric.Decrypt(asymetric.Encrypt("secret", publicKey), privateKey));
        Assert.Equal("", asymetric.Decrypt(asymetric.Encrypt("secret", publicKey), otherPrivateKey));
        Assert.Equal("", asymetric.Encrypt("secret", "not a key"));
        Assert.Equal("", WESUEncryption.Encrypt("secret", "not a key"));
        Assert.ThrowsAny<CryptographicException>(() => WESUEncryption.Decrypt(string.Join("?", parts[0], parts[1], parts[2], Convert.ToBase64String(tag)), privateKey));
        // Fields 1 onward form the symmetric part; decrypting it with a key other than the one
        // used throws.
        Assert.ThrowsAny<CryptographicException>(() => new WESUSymetricEncryption().Decrypt(string.Join("?", parts[1..]), new byte[32]));
    }

    [Fact]
    public void Decompress_ReadsTheLengthHeader_AndRefusesANegativeOne()
    {
        var compress = new WESUCompressDecompress();
        byte[] packed = compress.CompressStringToBytes("text text text");

        // The first four bytes hold the text length, 14, ahead of the compressed data.
        Assert.Equal(14, BitConverter.ToInt32(packed, 0));
        Assert.Equal("text text text", compress.DecompressStringFromBytes(packed));
        BitConverter.GetBytes(-1).CopyTo(packed, 0);
        // A negative length is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => compress.DecompressStringFromBytes(packed));
    }
}
