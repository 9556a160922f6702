/*
 * Installs, updates and removes a licensed desktop app for the current user. Run is the main path:
 * it gets a signed lease either from the licence server (sending the code and a hashed device id)
 * or from an activation file, and checks it with CheckLease. It then gets the package, either by
 * download with a token or from beside the activation file, and Unlock checks and decrypts it.
 * InstallZip swaps the result into the install folder and adds shortcuts and an uninstall entry,
 * and only after that does SaveLease record the lease in the settings JSON. Update reruns the
 * online path with the saved code, and setting TestRoot redirects the program, data, desktop and
 * Start-menu folders and replaces the registry entry with a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace GxSetup {
  internal static class Core {
    /// <summary>
    /// The executable's file name; InstallZip requires it in the package, shortcuts and the
    /// uninstall entry point at it, and WaitForAppClosed derives the process name from it.
    /// </summary>
    const string AppExe = "galleRa results by Garvodex Pelvonor.exe";
    const string AppName = "galleRa results by Garvodex Pelvonor";
    const string ShortcutFile = "galleRa results.lnk";
    const string Id = "gx-results";
    const string PkgPrefix = "galleRa-Results";
    const string PkgExt = ".pkg";
    /// <summary>
    /// Ed25519 public keys in base64 SPKI form for Ed25519.FromSpki; the first verifies leases in
    /// CheckLease and the second verifies package signatures in Unlock.
    /// </summary>
    const string LicencePub = "MCowBQYDK2VwAyEAWzt1XWkYVS3EhbeIdAJiUCgppepsOJfMMt7MdMx6QMQ=";
    const string PackagePub = "MCowBQYDK2VwAyEA9Hq0SWkH8GhRL5MoPVGxtXyF+J29CvUO0f1a0dX7QvY=";

    /// <summary>
    /// When non-null, every path property below except the install folder's parent logic resolves
    /// under this folder, and Register writes a JSON file instead of touching the registry.
    /// </summary>
    public static string TestRoot = null;
    /// <summary>
    /// Replaces the default base URL for both Post and Download.
    /// </summary>
    public static string ServerOverride = null;
    public static string Server { get { return ServerOverride ?? "https://licence-server.example"; } }
    /// <summary>
    /// The limit is raised so large server replies, settings or package metadata do not exceed the
    /// serializer's default maximum length.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    public static string ProgramsRoot { get { return TestRoot == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") : Path.Combine(TestRoot, "Programs"); } }
    public static string InstallRoot { get { return Path.Combine(ProgramsRoot, "gx-results"); } }
    public static string DataRoot { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : Path.Combine(TestRoot, "AppData"); } }
    public static string SettingsFile { get { return Path.Combine(DataRoot, "galleRa Results by RalveRix", "settings.json"); } }
    public static string Desktop { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(TestRoot, "Desktop"); } }
    public static string StartMenu { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(TestRoot, "StartMenu"); } }

    // ---- basics ----
    public static string Today() { return DateTime.Now.ToString("yyyy-MM-dd"); }
    /// <summary>
    /// Lower-case, two digits per byte, so {0x0A, 0xFF} gives "0aff"; Unlock compares this form
    /// against the lower-cased list from Files.
    /// </summary>
    public static string Hex(byte[] b) {
      var sb = new StringBuilder();
      foreach (var x in b) sb.Append(x.ToString("x2"));
      return sb.ToString();
    }
    public static string Sha256Hex(string s) {
      using (var h = SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s)));
    }
    /// <summary>
    /// Upper-cases, keeps only A–Z and 0–9, and needs exactly 20 of them: "abcde fghij-klmno pqrst"
    /// becomes "ABCDE-FGHIJ-KLMNO-PQRST", while any other count returns "".
    /// </summary>
    public static string NormCode(string c) {
      string clean = new string(((c ?? "").ToUpperInvariant()).Where(ch => (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')).ToArray());
      if (clean.Length != 20) return "";
      return clean.Substring(0, 5) + "-" + clean.Substring(5, 5) + "-" + clean.Substring(10, 5) + "-" + clean.Substring(15, 5);
    }

    // ---- settings file ----
    public static Dictionary<string, object> ReadSettings() {
      // A missing, unreadable or unparseable file gives an empty dictionary, so callers can add
      // keys and WriteSettings then rewrites the whole file.
      try {
        var s = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile));
        return s ?? new Dictionary<string, object>();
      } catch { return new Dictionary<string, object>(); }
    }
    public static void WriteSettings(Dictionary<string, object> s) {
      Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
      // UTF-8 without a byte-order mark.
      File.WriteAllText(SettingsFile, Json.Serialize(s), new UTF8Encoding(false));
    }

    // ---- the computer ----
    public static string Device() {
      string mg = "";
      try {
        // The 64-bit registry view is asked for so a 32-bit process still reads the machine's real
        // key rather than a redirected one.
        using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
          mg = (k != null ? k.GetValue("MachineGuid") as string : "") ?? "";
        }
      } catch { mg = ""; }
      // Without a machine GUID, a random one is kept in settings as "devGuid" so the device id
      // stays the same across runs.
      if (mg == "") {
        var prefs = ReadSettings();
        object g;
        mg = prefs.TryGetValue("devGuid", out g) ? g as string : null;
        if (string.IsNullOrEmpty(mg)) {
          mg = Guid.NewGuid().ToString();
          prefs["devGuid"] = mg;
          WriteSettings(prefs);
        }
      }
      // Trimming and lower-casing first means GUID case or stray spaces do not change the id; the
      // server gets this hash, and the lease stores a hash of it (see CheckLease).
      return Sha256Hex("gx-emrs-device-v1|" + mg.Trim().ToLowerInvariant());
    }

    // ---- licence copy ----
    public static Dictionary<string, object> Lease() {
      var prefs = ReadSettings();
      object l;
      // A missing or non-object "lease" entry gives an empty dictionary.
      return prefs.TryGetValue("lease", out l) ? (l as Dictionary<string, object> ?? new Dictionary<string, object>()) : new Dictionary<string, object>();
    }
    /// <summary>
    /// Merges into the saved lease object, so keys not set here are kept.
    /// </summary>
    public static void SaveLease(string code, string lease, bool fromFile) {
      var prefs = ReadSettings();
      var l = prefs.ContainsKey("lease") ? (prefs["lease"] as Dictionary<string, object> ?? new Dictionary<string, object>()) : new Dictionary<string, object>();
      string today = Today();
      l["lease"] = lease;
      // An empty code leaves any previously saved code in place.
      if (code != "") l["code"] = code;
      // Only a lease fetched from the server updates lastOnline; one from an activation file does
      // not.
      if (!fromFile) l["lastOnline"] = today;
      string prevSeen = l.ContainsKey("lastSeen") ? l["lastSeen"] as string : null;
      // Zero-padded year-month-day strings sort ordinally in date order, so lastSeen only moves
      // forward; a clock set back leaves the later stored value.
      if (string.IsNullOrEmpty(prevSeen) || string.CompareOrdinal(today, prevSeen) > 0) l["lastSeen"] = today;
      // A successful save clears these status flags.
      l["clockHold"]   = false;
      l["notValid"]    = false;
      l["deviceLimit"] = false;
      l["fromFile"]    = fromFile;
      prefs["lease"] = l;
      WriteSettings(prefs);
    }

    // ---- check the licence ----
    public static Dictionary<string, object> CheckLease(string lease, string device) {
      // A lease is "payload.signature", both base64; any other number of dots is rejected.
      var dot = (lease ?? "").Split('.');
      if (dot.Length != 2) throw new UserError("The licence from the server is damaged.");
      // The signature covers the UTF-8 bytes of the base64 payload text itself, not the decoded
      // JSON, and is checked before the payload is decoded.
      if (!Ed25519.Verify(Ed25519.FromSpki(LicencePub), Encoding.UTF8.GetBytes(dot[0]), Convert.FromBase64String(dot[1])))
        throw new UserError("The licence is not genuine.");
      string json = Encoding.UTF8.GetString(Convert.FromBase64String(dot[0]));
      var p = Json.Deserialize<Dictionary<string, object>>(json);
      if (p == null || (p["app"] as string) != "emrs") throw new UserError("This licence is for a different galleRa app.");
      // The lease's "device" field must equal SHA-256 hex of the device id, which is itself
      // already a hash from Device.
      if ((p["device"] as string) != Sha256Hex(device)) throw new UserError("This licence is for a different computer.");
      return p;
    }
    // files the licence allows
    public static List<string> Files(Dictionary<string, object> p) {
      var files = new List<string>();
      object f;
      if (p.TryGetValue("files", out f) && f is System.Collections.IEnumerable && !(f is string))
        foreach (object x in (System.Collections.IEnumerable)f) files.Add(Convert.ToString(x).ToLowerInvariant());
      return files;
    }

    // ---- talk to the licence server ----
    public static Dictionary<string, object> Post(string path, Dictionary<string, object> body, out int status) {
      // Sets TLS 1.2 process-wide on ServicePointManager before each request.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + path);
      req.Method = "POST";
      req.ContentType = "application/json";
      req.UserAgent = "gx-setup";
      req.Timeout = 30000;
      HttpWebResponse resp;
      try {
        byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
        using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);
        resp = (HttpWebResponse)req.GetResponse();
      } catch (WebException ex) {
        resp = ex.Response as HttpWebResponse;
        if (resp == null) throw new UserError("Could not reach the licence server. Check the internet and try again.");
      }
      status = (int)resp.StatusCode;
      string text;
      using (StreamReader sr = new StreamReader(resp.GetResponseStream())) text = sr.ReadToEnd();
      resp.Close();
      try { return Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
      catch { return new Dictionary<string, object>(); }
    }
    /// <summary>
    /// Known statuses get fixed messages; anything else uses the server's "error" field, or "error
    /// 500" style text when there is none.
    /// </summary>
    public static string ServerError(int status, Dictionary<string, object> j) {
      if (status == 403) return "This licence code is not valid (wrong, ended or suspended).";
      if (status == 409) return "This licence is already used on the allowed number of computers. Ask Garvodex Pelvonor for a change of computer.";
      if (status == 503) return "No version is ready to install yet. Please try again later.";
      object e;
      return "The licence server said: " + (j.TryGetValue("error", out e) ? e : ("error " + status));
    }
    /// <summary>
    /// Streams the body to the file in 64 KiB chunks; progress is reported only when Content-Length
    /// is positive and only when the whole percent changes, so 150 of 1000 bytes reports 15 once.
    /// </summary>
    public static void Download(string token, string file, Action<int> progress) {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + "/download?t=" + Uri.EscapeDataString(token));
      req.UserAgent = "gx-setup";
      req.Timeout = 60000;
      req.ReadWriteTimeout = 300000;
      HttpWebResponse resp;
      try { resp = (HttpWebResponse)req.GetResponse(); }
      catch (WebException ex) {
        HttpWebResponse er = ex.Response as HttpWebResponse;
        throw new UserError(er == null ? "The download stopped. Check the internet and try again." : ("The download was refused (" + (int)er.StatusCode + "). Try again."));
      }
      long total = resp.ContentLength;
      long done = 0;
      int lastPct = -1;
      byte[] buf = new byte[65536];
      int n;
      using (resp)
      using (Stream st = resp.GetResponseStream())
      using (FileStream fs = File.Create(file)) {
        while ((n = st.Read(buf, 0, buf.Length)) > 0) {
          fs.Write(buf, 0, n);
          done += n;
          if (total > 0) {
            int pct = (int)(done * 100 / total);
            if (pct != lastPct) { lastPct = pct; progress(pct); }
          }
        }
      }
    }

    // ---- unlock the package ----
    public static string Unlock(string pkg, string packageKey, List<string> files, string zipOut) {
      // Package layout: 4-byte "GXR1" magic, 64-byte Ed25519 signature, 4-byte metadata length
      // read with BitConverter, metadata JSON, 12-byte IV, AES-GCM ciphertext, 16-byte tag. The
      // zip is written to zipOut and the metadata's version is returned.
      byte[] file = File.ReadAllBytes(pkg);
      if (file.Length < 100 || Encoding.ASCII.GetString(file, 0, 4) != "GXR1") throw new UserError("This is not a galleRa package.");
      // With a non-empty licence list, the SHA-256 of the whole file must be one of the allowed
      // hashes.
      if (files.Count > 0) {
        string calc;
        using (SHA256 h = SHA256.Create()) calc = Hex(h.ComputeHash(file));
        if (!files.Contains(calc)) throw new UserError("The package does not match this licence (wrong version or damaged).");
      }
      byte[] sig = new byte[64];
      Array.Copy(file, 4, sig, 0, 64);
      byte[] sigInput;
      // The signature is over the SHA-256 of everything after the signature, from offset 68 to the
      // end.
      using (SHA256 h = SHA256.Create()) sigInput = h.ComputeHash(file, 68, file.Length - 68);
      bool ok = Ed25519.Verify(Ed25519.FromSpki(PackagePub), sigInput, sig);
      if (!ok) throw new UserError("The package is not genuine (signature check failed).");
      int mLen = BitConverter.ToInt32(file, 68);
      // 72 covers magic, signature and length, and 28 covers IV and tag, so mLen 200 needs a file
      // of at least 300 bytes; the ciphertext may be empty but never negative.
      if (mLen <= 0 || 72 + mLen + 28 > file.Length) throw new UserError("The package is damaged.");
      var meta = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(file, 72, mLen));
      if ((meta["app"] as string) != "emrs") throw new UserError("This package is for a different galleRa app.");
      int cStart = 72 + mLen;
      byte[] iv = new byte[12]; Array.Copy(file, cStart, iv, 0, 12);
      byte[] tag = new byte[16]; Array.Copy(file, file.Length - 16, tag, 0, 16);
      // With a 1000-byte file and mLen 200: cStart is 272, the ciphertext starts at 284 and is
      // 1000 − 272 − 12 − 16 = 700 bytes long.
      byte[] plain = Gcm.Decrypt(Convert.FromBase64String(packageKey), iv, file, cStart + 12, file.Length - cStart - 12 - 16, tag);
      // Dropping the reference lets the package buffer be collected before the plaintext is
      // written.
      file = null;
      File.WriteAllBytes(zipOut, plain);
      return meta["version"] as string;
    }

    // ---- unpack into the app's folder ----
    public static void WaitForAppClosed() {
      string name = Path.GetFileNameWithoutExtension(AppExe);
      // 120 checks 500 ms apart give the user about a minute to close the app.
      for (int tries = 0; tries < 120; tries++) {
        if (Process.GetProcessesByName(name).Length == 0) return;
        Thread.Sleep(500);
      }
      throw new UserError("Please close galleRa results by Garvodex Pelvonor first, then try again.");
    }
    public static void InstallZip(string zip, string version, string self) {
      // Builds the new copy in "<root>.new", moves any current install to "<root>.old", then moves
      // the new one into place, so the old install stays whole until extraction has succeeded.
      // Leftovers from an earlier interrupted run are deleted first.
      string root = InstallRoot, fresh = root + ".new", old = root + ".old";
      Directory.CreateDirectory(ProgramsRoot);
      if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
      if (Directory.Exists(old)) Directory.Delete(old, true);
      ZipFile.ExtractToDirectory(zip, fresh);
      if (!File.Exists(Path.Combine(fresh, AppExe))) throw new UserError("The package does not contain the app.");
      // The running setup program is copied in so the uninstall entry can launch it from the
      // install folder.
      File.Copy(self, Path.Combine(fresh, "gx-setup.exe"), true);
      if (Directory.Exists(root)) {
        // Only an existing install needs the app closed before its folder is moved.
        WaitForAppClosed();
        Directory.Move(root, old);
      }
      Directory.Move(fresh, root);
      // Failure to delete the old copy is ignored; the next install removes it.
      try { if (Directory.Exists(old)) Directory.Delete(old, true); } catch { }
      Shortcut(Path.Combine(Desktop, ShortcutFile));
      Shortcut(Path.Combine(StartMenu, ShortcutFile));
      Register(version);
    }
    /// <summary>
    /// Creates the .lnk through the late-bound WScript.Shell COM object, pointing at the installed
    /// executable with its first icon and the install folder as working directory.
    /// </summary>
    static void Shortcut(string lnkPath) {
      Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
      object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
      object lnk = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
      Type t = lnk.GetType();
      string target = Path.Combine(InstallRoot, AppExe);
      t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
      t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { InstallRoot });
      t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { target + ",0" });
      t.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { AppName });
      t.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
    }
    static string UninstallReg { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Id; } }
    /// <summary>
    /// Writes a per-user uninstall entry whose UninstallString runs the copied setup with
    /// /uninstall; NoModify and NoRepair are DWORD 1.
    /// </summary>
    static void Register(string version) {
      var props = new Dictionary<string, object> {
        { "DisplayName",     AppName },
        { "DisplayVersion",  version },
        { "Publisher",       "Garvodex Pelvonor" },
        { "InstallLocation", InstallRoot },
        { "DisplayIcon",     Path.Combine(InstallRoot, AppExe) + ",0" },
        { "UninstallString", "\"" + Path.Combine(InstallRoot, "gx-setup.exe") + "\" /uninstall" }
      };
      if (TestRoot != null) { File.WriteAllText(Path.Combine(TestRoot, "uninstall-entry.json"), Json.Serialize(props)); return; }
      var key = Registry.CurrentUser.CreateSubKey(UninstallReg);
      try {
        foreach (var kv in props) key.SetValue(kv.Key, kv.Value);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      } finally { if (key != null) key.Close(); }
    }
    /// <summary>
    /// Waits for the app to close, then removes the folder, both shortcuts and the uninstall entry;
    /// the false argument means a missing registry key is not an error.
    /// </summary>
    public static void Uninstall() {
      WaitForAppClosed();
      if (Directory.Exists(InstallRoot)) Directory.Delete(InstallRoot, true);
      foreach (string lnk in new[] { Path.Combine(Desktop, ShortcutFile), Path.Combine(StartMenu, ShortcutFile) })
        if (File.Exists(lnk)) File.Delete(lnk);
      if (TestRoot != null) { string f = Path.Combine(TestRoot, "uninstall-entry.json"); if (File.Exists(f)) File.Delete(f); }
      else Registry.CurrentUser.DeleteSubKeyTree(UninstallReg, false);
    }

    public static string SelfPath { get { return Assembly.GetEntryAssembly().Location; } }
    /// <summary>
    /// Returns false unless running from inside the install folder; the trailing separator keeps
    /// sibling folders such as "&lt;root&gt;.new" from matching. Otherwise it starts a temp copy
    /// with the same arguments and returns true, so the caller can exit and free the folder.
    /// </summary>
    public static bool RelaunchFromTemp(string[] args) {
      string self = SelfPath;
      if (!self.StartsWith(InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
      string copy = Path.Combine(Path.GetTempPath(), "gx-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
      File.Copy(self, copy, true);
      // Backslashes before a quote or at the end are doubled and quotes escaped, so "E:\" stays one argument.
      Process.Start(new ProcessStartInfo(copy, string.Join(" ", args.Select(a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", @"$1$1") + "\""))) { UseShellExecute = false });
      return true;
    }

    // ---- the whole job. activationFile = from a pen-drive file ----
    public static string Run(string code, string activationFile, string pkgFile, Action<string, int> step) {
      // Returns the installed version; step gets a message and a percent, with −1 meaning no
      // percent is known. The temp work folder is deleted in the finally block whatever happens.
      string device = Device();
      string work = Path.Combine(Path.GetTempPath(), "gx-" + Guid.NewGuid().ToString("N").Substring(0, 8));
      Directory.CreateDirectory(work);
      try {
        string lease, packageKey, token;
        if (activationFile == null) {
          step("Checking the licence…", -1);
          int status;
          var j = Post("/activate", new Dictionary<string, object> { { "code", code }, { "device", device } }, out status);
          if (status != 200) throw new UserError(ServerError(status, j));
          lease = j["lease"] as string;
          packageKey = j["package_key"] as string;
          token = j["download_token"] as string;
          // The lease is checked before anything is downloaded, and SaveLease runs only after
          // InstallZip succeeds.
          var p = CheckLease(lease, device);
          step("Downloading…", 0);
          string pkg = Path.Combine(work, "app.pkg");
          Download(token, pkg, pct => step("Downloading… " + pct + "%", pct));
          step("Checking and unlocking…", -1);
          string zip = Path.Combine(work, "app.zip");
          // Files(p) may be empty, in which case Unlock skips the hash list check.
          string version = Unlock(pkg, packageKey, Files(p), zip);
          File.Delete(pkg);
          step("Installing…", -1);
          InstallZip(zip, version, SelfPath);
          SaveLease(code, lease, false);
          return version;
        } else {
          step("Checking the activation file…", -1);
          // A leading byte-order mark is stripped before parsing.
          var j = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(activationFile).TrimStart('\uFEFF'));
          lease = j != null && j.ContainsKey("lease") ? j["lease"] as string : null;
          packageKey = j != null && j.ContainsKey("package_key") ? j["package_key"] as string : null;
          if (lease == null || packageKey == null) throw new UserError("This is not an activation file.");
          var p = CheckLease(lease, device);
          string pkg = pkgFile;
          if (pkg == null) {
            // Looks for the package named after the licence's "latest", e.g. "1.4.2" →
            // "galleRa-Results-1.4.2.pkg", next to the activation file.
            string guess = Path.Combine(Path.GetDirectoryName(activationFile), PkgPrefix + "-" + (p["latest"] as string) + PkgExt);
            if (File.Exists(guess)) pkg = guess;
          }
          // The package must be given or found beside the activation file.
          if (pkg == null || !File.Exists(pkg)) throw new UserError("Put the package file (" + PkgPrefix + "-….pkg) next to the activation file on the pen drive.");
          step("Checking and unlocking…", -1);
          string zip = Path.Combine(work, "app.zip");
          string version = Unlock(pkg, packageKey, Files(p), zip);
          step("Installing…", -1);
          InstallZip(zip, version, SelfPath);
          // Passing true keeps lastOnline unchanged for an offline activation.
          SaveLease(code, lease, true);
          return version;
        }
      } finally { try { Directory.Delete(work, true); } catch { } }
    }

    // updates with the saved licence code
    public static string Update(Action<string, int> step) {
      // Reuses the code saved by SaveLease and runs the online path.
      var l = Lease();
      string code = l.ContainsKey("code") ? l["code"] as string : null;
      if (string.IsNullOrEmpty(code)) throw new UserError("No licence code is saved on this computer. Activate in the app first (Subscription).");
      return Run(code, null, null, step);
    }
  }
}
