/*
 * Checks one Ed25519 signature (RFC 8032, pure) of a message against a 32-byte public key, using
 * BouncyCastle. Malformed keys or signatures count as not verified.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NorroRia.Presentation;

/// <summary>Ed25519 の検算だけ（署名は端末ではしない）。</summary>
public static class Ed25519Verify
{
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey is not { Length: 32 } || signature is not { Length: 64 }) return false;
        try
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            v.BlockUpdate(message, 0, message.Length);
            return v.VerifySignature(signature);
        }
        catch (ArgumentException) { return false; }
    }
}
