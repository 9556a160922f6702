using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace GxSetup {
  /// <summary>
  /// AES-GCM decryption of the package, handed on to BouncyCastle.
  /// </summary>
  internal static class Gcm {
    public static byte[] Decrypt(byte[] key, byte[] iv, byte[] data, int offset, int count, byte[] tag) {
      var gcm = new GcmBlockCipher(new AesEngine());
      gcm.Init(false, new AeadParameters(new KeyParameter(key), tag.Length * 8, iv));
      // BouncyCastle takes the tag as the last bytes of the input.
      byte[] plain = new byte[gcm.GetOutputSize(count + tag.Length)];
      int n = gcm.ProcessBytes(data, offset, count, plain, 0);
      n += gcm.ProcessBytes(tag, 0, tag.Length, plain, n);
      try { gcm.DoFinal(plain, n); }
      catch (InvalidCipherTextException) { throw new UserError("The package is damaged."); }
      return plain;
    }
  }
}
