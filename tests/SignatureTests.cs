/*
 * Signs the test catalogue with the tests' own ECC P-256 and RSA keys and checks
 * LoadAndValidateWESU against those keys. Both signatures have to be present and match a hash of
 * the catalogue, so any changed value, a General value included, fails validation and leaves the
 * loaded catalogue empty. The last test runs off Windows and expects the registry helpers and the
 * builder's signing methods to report failure.
 */
using Evritor.WESU;

namespace Tests;

// Jobs 3 and 4: signing a catalogue and validating it with a caller's public keys.
public class SignatureTests
{
    static bool SaveAndValidate(WESUIniFile ini, out WESUIniFile loaded, string? rsaPublicKey = null)
    {
        // The catalogue goes through a file so validation sees exactly what SaveToFile writes; the
        // RSA public key can be swapped to test a wrong key.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "isut.txt");
        ini.SaveToFile(path);
        loaded = new WESUIniFile();
        return loaded.LoadAndValidateWESU(path, TestKeys.Ecc.Public, rsaPublicKey ?? TestKeys.Rsa.Public);
    }

    [Fact]
    public void ValidateSignedCatalogue_WithTheCallersKeys_LoadsIt()
    {
        WESUIniFile ini = TestKeys.SignedCatalogue();

        Assert.True(SaveAndValidate(ini, out WESUIniFile loaded));

        Assert.Equal("1.2", loaded.GetValue("Tool", "Version"));
        // Both signatures survive saving and reloading unchanged.
        Assert.Equal(ini.GetSignature1(), loaded.GetSignature1());
        Assert.Equal(ini.GetSignature2(), loaded.GetSignature2());
    }

    [Fact]
    public void ValidateCatalogue_FailsAndClears_WhenASignatureIsMissingOrWrong_OrAValueChanged()
    {
        var tampered = new List<WESUIniFile>();
        WESUIniFile ini = TestKeys.SignedCatalogue();
        // Each of the four copies differs from a good one in one way: no ECC signature, no RSA
        // signature, a changed application value, a changed General value.
        ini.SetSignatureECCP256("");
        tampered.Add(ini);
        ini = TestKeys.SignedCatalogue();
        ini.SetSignatureRSA("");
        tampered.Add(ini);
        ini = TestKeys.SignedCatalogue();
        ini.SetValue("Tool", "Version", "9.9");
        tampered.Add(ini);
        ini = TestKeys.SignedCatalogue();
        ini.SetValue("General", "EncryptionPublicKey", "00");
        tampered.Add(ini);

        foreach (WESUIniFile each in tampered)
        {
            Assert.False(SaveAndValidate(each, out WESUIniFile loaded));
            // A failed validation leaves no values behind.
            Assert.Equal("", loaded.GetValue("Tool", "Version"));
        }
        new WESUKeyGeneratorRSA().GenerateRSAKeyPair(out _, out string otherRsaPublicKey);
        // A correctly signed catalogue still fails against another RSA public key.
        Assert.False(SaveAndValidate(TestKeys.SignedCatalogue(), out _, otherRsaPublicKey));
        // A missing file gives false.
        Assert.False(new WESUIniFile().LoadAndValidateWESU("/missing/isut.txt", TestKeys.Ecc.Public, TestKeys.Rsa.Public));
    }

    [Fact]
    public void ASignature_DoesNotVerifyUnderAnotherKeyPair()
    {
        // SignWithPrivateKey takes the hash as a hex string, while the static verifier takes its
        // decoded bytes.
        string hash = TestKeys.SignedCatalogue().ComputeHash(TestKeys.HashKey);
        new WESUKeyGeneratorECCP256().GenerateNistP256KeyPair(out _, out byte[] otherEccPublicKey);
        byte[] eccSignature = new WESUKeyGeneratorECCP256().SignWithPrivateKey(hash, TestKeys.Ecc.Private);

        Assert.True(WESUKeyGeneratorECCP256.VerifyWithP256PublicKey(Convert.FromHexString(hash), eccSignature, Convert.FromHexString(TestKeys.Ecc.Public)));
        // The same signature fails under a freshly generated public key.
        Assert.False(WESUKeyGeneratorECCP256.VerifyWithP256PublicKey(Convert.FromHexString(hash), eccSignature, otherEccPublicKey));
    }

    [Fact]
    public void OffWindows_RegistryHelpersGiveEmptyZeroOrFalse_AndTheBuilderHasNoKeyToSignWith()
    {
        var registry = new WindowsRegistryAccess();
        const string key = @"HKEY_CURRENT_USER\SOFTWARE\Talvevan\Tests";
        WESUIniFile ini = new WESUIniFile();
        ini.LoadWESUStrings(TestKeys.Catalogue);

        // Off Windows each registry call fails quietly with false, an empty string or 0.
        Assert.False(registry.SetRegistryValue(key, "Text", "value"));
        Assert.False(registry.SetRegistryValue(key, "Number", 5));
        Assert.Equal("", registry.GetRegistryValueString(key, "Text"));
        Assert.Equal(0, registry.GetRegistryValueInteger(key, "Number"));
        Assert.False(registry.GetRegistryValueExists(key, "Text"));
        Assert.False(registry.DeleteRegistryKeyValue(@"SOFTWARE\Talvevan\Tests", "Text"));
        Assert.False(registry.DeleteRegistryKeyRoot(@"SOFTWARE\Talvevan\Tests"));
        // With no private key to read, neither signing method succeeds and no signature is set.
        Assert.False(ini.GenerateSignatureUsingECCP256PrivateKey());
        Assert.False(ini.GenerateSignatureUsingRCSPrivateKey());
        Assert.Equal("", ini.GetSignature1() + ini.GetSignature2());
    }
}
