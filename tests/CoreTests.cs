/*
 * Calls Core, Ed25519 and Gcm directly, in process, and each test gets its own folder under the
 * temp path, which Dispose removes. The tests check published vectors for both ciphers and the
 * exact message of each refusal. They also check three behaviours: installing a bad package over a
 * good one keeps the old app, uninstalling removes everything, and saving a lease keeps or moves
 * each of its fields by fixed rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace GxSetup.Tests {
  /// <summary>The rules the jobs rest on, with Core.TestRoot keeping every path in a test folder.</summary>
  public class CoreTests : IDisposable {
    /// <summary>
    /// This is the entry name a zip must hold for InstallZip to accept it, and a zip whose only
    /// entry is readme.txt is refused.
    /// </summary>
    const string AppExe = "galleRa results by Garvodex Pelvonor.exe";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "gx-test-" + Guid.NewGuid().ToString("N"));
    public CoreTests() { Directory.CreateDirectory(root); Core.TestRoot = root; }
    /// <summary>
    /// Delete errors are swallowed so that cleanup never fails a test.
    /// </summary>
    public void Dispose() { Core.TestRoot = null; try { Directory.Delete(root, true); } catch { } }

    /// <summary>
    /// Each pair of hex digits becomes one byte, so "4d5c" gives 0x4d, 0x5c.
    /// </summary>
    static byte[] FromHex(string h) { return Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray(); }
    /// <summary>
    /// The call must throw a UserError, and its message is returned; a normal return or any other
    /// exception fails the test.
    /// </summary>
    static string Refusal(Func<object> f) { return Assert.Throws<UserError>(f).Message; }
    /// <summary>
    /// The single entry holds the text "app", so a later read can tell which copy is installed.
    /// </summary>
    string Zip(string name, string entry) {
      string zip = Path.Combine(root, name);
      using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
      using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write("app");
      return zip;
    }

    [Fact]
    public void Ed25519VerifiesRfc8032TestVector2AndNotAChangedMessage() {
      // RFC 8032 section 7.1, TEST 2: the key as SubjectPublicKeyInfo, the one-byte message 0x72.
      var key = Ed25519.FromSpki("MCowBQYDK2VwAyEAPUAXw+hDiVqStwqnTRt+vJyYLM8uxJaMwM1V8Sr0Zgw=");
      byte[] sig = FromHex("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
      Assert.True(Ed25519.Verify(key, new byte[] { 0x72 }, sig));
      // A message differing in one bit must fail against the same signature.
      Assert.False(Ed25519.Verify(key, new byte[] { 0x73 }, sig));
    }

    [Fact]
    public void GcmDecryptsTestCase3AtAnOffsetAndRefusesAWrongTag() {
      // McGrew and Viega's GCM specification, Test Case 3 (AES-128, no additional data).
      byte[] key = FromHex("feffe9928665731c6d6a8f9467308308"), iv = FromHex("cafebabefacedbaddecaf888");
      byte[] cipher = FromHex("42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091473f5985");
      byte[] tag = FromHex("4d5c2af327cd64a62cf35abd2ba6fab4");
      // The ciphertext sits at offset 7 with 13 spare bytes after it, so Decrypt must honour
      // offset and count instead of reading the whole array.
      byte[] data = new byte[cipher.Length + 20];
      Array.Copy(cipher, 0, data, 7, cipher.Length);
      Assert.Equal(FromHex("d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a721c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b391aafd255"), Gcm.Decrypt(key, iv, data, 7, cipher.Length, tag));
      // Flipping one tag bit makes DoFinal throw, and Decrypt turns that into this UserError.
      tag[0] ^= 1;
      Assert.Equal("The package is damaged.", Refusal(() => Gcm.Decrypt(key, iv, data, 7, cipher.Length, tag)));
    }

    [Fact]
    public void ActivationFileWithoutALeaseAndALeaseNotInTwoPartsAreRefused() {
      string file = Path.Combine(root, "activation.json");
      File.WriteAllText(file, "{\"package_key\":\"AAAA\"}");
      // The file has a package_key but no lease, so Run refuses it as not an activation file.
      Assert.Equal("This is not an activation file.", Refusal(() => Core.Run("", file, null, (text, pct) => { })));
      // The string has three dot-separated parts, so it is refused as damaged.
      Assert.Equal("The licence from the server is damaged.", Refusal(() => Core.CheckLease("a.b.c", "device")));
    }

    [Fact]
    public void UnlockRefusesAForeignAnUnlistedAndAnUnsignedPackage() {
      string pkg = Path.Combine(root, "app.pkg"), zip = Path.Combine(root, "app.zip");
      byte[] file = new byte[200];
      File.WriteAllBytes(pkg, file);
      // The first check fails because the file lacks the ASCII bytes GXR1 at its start.
      Assert.Equal("This is not a galleRa package.", Refusal(() => Core.Unlock(pkg, "", new List<string>(), zip)));
      Encoding.ASCII.GetBytes("GXR1").CopyTo(file, 0);
      File.WriteAllBytes(pkg, file);
      // With the magic in place, the file's SHA-256 must appear in the list, and "00" never equals
      // a 64-digit hash.
      Assert.Equal("The package does not match this licence (wrong version or damaged).", Refusal(() => Core.Unlock(pkg, "", new List<string> { "00" }, zip)));
      string hash;
      // Listing the file's own hash gets past that check, so the refusal now comes from the
      // signature.
      using (var h = SHA256.Create()) hash = Core.Hex(h.ComputeHash(file));
      Assert.Equal("The package is not genuine (signature check failed).", Refusal(() => Core.Unlock(pkg, "", new List<string> { hash }, zip)));
      // None of the three refusals leaves the output zip behind.
      Assert.False(File.Exists(zip));
    }

    [Fact]
    public void InstallMakesShortcutsAndEntryKeepsItAgainstAPackageWithoutTheAppAndUninstallRemovesAll() {
      // The test assembly's own file is passed as the setup program, which Install copies into
      // InstallRoot as gx-setup.exe.
      string self = typeof(Core).Assembly.Location, entry = Path.Combine(root, "uninstall-entry.json");
      string[] shortcuts = { Path.Combine(Core.Desktop, "galleRa results.lnk"), Path.Combine(Core.StartMenu, "galleRa results.lnk") };
      Core.InstallZip(Zip("ok.zip", AppExe), "1.4.2", self);
      Assert.True(File.Exists(Path.Combine(Core.InstallRoot, "gx-setup.exe")));
      // The shortcut is read as text, which works because WindowsShell's Save writes plain lines.
      foreach (string lnk in shortcuts) Assert.Contains("TargetPath=" + Path.Combine(Core.InstallRoot, AppExe), File.ReadAllText(lnk));
      // A second install from a zip without the app is refused, and the checks that follow show
      // that the earlier file and the DisplayVersion 1.4.2 are both kept.
      Assert.Equal("The package does not contain the app.", Refusal(() => { Core.InstallZip(Zip("bad.zip", "readme.txt"), "1.5.0", self); return null; }));
      Assert.Equal("app", File.ReadAllText(Path.Combine(Core.InstallRoot, AppExe)));
      Assert.Equal("1.4.2", Core.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(entry))["DisplayVersion"]);
      Core.Uninstall();
      Assert.False(Directory.Exists(Core.InstallRoot));
      Assert.False(shortcuts.Any(File.Exists) || File.Exists(entry));
    }

    [Fact]
    public void SaveLeaseKeepsTheSavedCodeMovesLastOnlineOnlyOnlineAndNeverMovesLastSeenBack() {
      // The saved lease holds a code, an old lastOnline and a lastSeen later than any real today.
      Core.WriteSettings(new Dictionary<string, object> { { "lease", new Dictionary<string, object> { { "code", "ABCDE-FGHIJ-KLMNO-PQRST" }, { "lastOnline", "2000-01-01" }, { "lastSeen", "2999-01-01" } } } });
      // An empty code keeps the saved one, and with the third argument true, lastOnline stays put;
      // lastSeen stays at 2999 because it never moves back.
      Core.SaveLease("", "from-file", true);
      var l = Core.Lease();
      Assert.Equal(new object[] { "ABCDE-FGHIJ-KLMNO-PQRST", "from-file", "2000-01-01", "2999-01-01" }, new[] { l["code"], l["lease"], l["lastOnline"], l["lastSeen"] });
      // With the third argument false, lastOnline moves to today.
      Core.SaveLease("", "online", false);
      Assert.Equal(Core.Today(), Core.Lease()["lastOnline"]);
    }
  }
}
