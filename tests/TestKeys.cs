using System.Reflection;
using Evritor.WESU;

namespace Tests;

// Key pairs the tests make for themselves, and signing the way the builder's Generate* methods do
// once they have read a private key from the registry.
static class TestKeys
{
    static readonly Lazy<(string Private, string Public)> _ecc = new(() =>
    {
        new WESUKeyGeneratorECCP256().GenerateNistP256KeyPair(out byte[] privateKey, out byte[] publicKey);
        return (WESUKeyGeneratorECCP256.ConvertKeyBytesToString(privateKey), WESUKeyGeneratorECCP256.ConvertKeyBytesToString(publicKey));
    });
    static readonly Lazy<(string Private, string Public)> _rsa = new(() =>
    {
        new WESUKeyGeneratorRSA().GenerateRSAKeyPair(out string privateKey, out string publicKey);
        return (privateKey, publicKey);
    });

    public static (string Private, string Public) Ecc => _ecc.Value;
    public static (string Private, string Public) Rsa => _rsa.Value;

    // The catalogue's own HMAC key, as the signing and checking code uses it.
    public static readonly string HashKey = (string)typeof(WESUIniFile)
        .GetField("_KeyHashInitialisation", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    public static void SignECCP256(WESUIniFile ini) =>
        ini.SetSignatureECCP256(BitConverter.ToString(new WESUKeyGeneratorECCP256().SignWithPrivateKey(ini.ComputeHash(HashKey), Ecc.Private)).Replace("-", ""));

    public static void SignRSA(WESUIniFile ini) =>
        ini.SetSignatureRSA(Convert.ToBase64String(new WESUKeyGeneratorRSA().SignWithPublicOrPrivateKey(ini.ComputeHash(HashKey), Rsa.Private)));

    public static WESUIniFile SignedCatalogue()
    {
        var ini = new WESUIniFile();
        ini.LoadWESUStrings(Catalogue);
        SignECCP256(ini);
        SignRSA(ini);
        return ini;
    }

    public static readonly string[] Catalogue =
    {
        "[General]", "NumApplications=1",
        "[ApplicationName1]", "Application=Tool", "NumApplications=1", "Application1=Tool",
        "[Tool]", "ApplicationName=Tool", "Version=1.2",
    };
}
