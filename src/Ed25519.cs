using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace GxSetup {
  /// <summary>
  /// Ed25519 signature checks for the licence and the package, handed on to BouncyCastle.
  /// </summary>
  internal static class Ed25519 {
    // A base64 SubjectPublicKeyInfo, such as Core.LicencePub, gives the public key.
    public static AsymmetricKeyParameter FromSpki(string spki) {
      return PublicKeyFactory.CreateKey(Convert.FromBase64String(spki));
    }
    public static bool Verify(AsymmetricKeyParameter key, byte[] data, byte[] signature) {
      var signer = new Ed25519Signer();
      signer.Init(false, key);
      signer.BlockUpdate(data, 0, data.Length);
      return signer.VerifySignature(signature);
    }
  }
}
