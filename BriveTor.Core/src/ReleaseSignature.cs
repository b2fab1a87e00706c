using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BriveTor;

/// <summary>Ed25519 signatures over release manifests.</summary>
public static class ReleaseSignature
{
    private const int SignatureLength = 64;
    private const int KeyLength = 32;

    /// <summary>Signs <paramref name="data"/> with the key made from a 32-byte seed.</summary>
    public static byte[] Sign(byte[] data, byte[] seed)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>True only when the signature is the public key's over exactly these bytes; false for any that does not fit.</summary>
    public static bool Verify(byte[] data, byte[] signature, byte[] publicKey)
    {
        if (signature.Length != SignatureLength || publicKey.Length != KeyLength)
            return false;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            // A key that is not a point on the curve.
            return false;
        }
    }

    /// <summary>The signature in the base64 line the publisher writes; null for anything else.</summary>
    public static byte[]? DecodeText(string text)
    {
        try
        {
            var bytes = Convert.FromBase64String(text.Trim());
            return bytes.Length == SignatureLength ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
