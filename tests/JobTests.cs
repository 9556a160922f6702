/*
 * Runs the built gx-setup.exe in child processes, each with HOME, TMPDIR and GX_SERVER pointing at
 * a per-test folder and at one LicenceServer.exe process per test class. That server answers every
 * request with 403. Some tests also call Core in process, with TestRoot and ServerOverride set and
 * then cleared in Dispose. Parallel runs are disabled for the whole assembly, because those Core
 * fields are static and shared.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GxSetup.Tests {
  /// <summary>The stand-in licence server, started in its own process on a free port.</summary>
  public sealed class LicenceServerProcess : IDisposable {
    public readonly string Url;
    readonly Process process;
    public LicenceServerProcess() {
      int port = FreePort();
      process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenceServer.exe"), port.ToString()) { UseShellExecute = false, RedirectStandardOutput = true });
      // The read blocks until the server prints its listening line, so Url is used only once the
      // server takes connections.
      process.StandardOutput.ReadLine();
      Url = "http://127.0.0.1:" + port;
    }
    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port, and the listener stops at once
    /// so the port is free again. The last test uses such a port as one where nothing listens.
    /// </summary>
    public static int FreePort() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }
    /// <summary>
    /// The server loops forever, so it has to be killed.
    /// </summary>
    public void Dispose() { process.Kill(); process.Dispose(); }
  }

  /// <summary>Each job as a user runs it: gx-setup.exe in its own process, with HOME and the temp folder in a test folder.</summary>
  public class JobTests : IClassFixture<LicenceServerProcess>, IDisposable {
    /// <summary>
    /// This is the message expected whenever a well-formed code reaches the server and is refused.
    /// </summary>
    const string Refused = "This licence code is not valid (wrong, ended or suspended).";
    readonly LicenceServerProcess server;
    readonly string home = Path.Combine(Path.GetTempPath(), "gx-test-" + Guid.NewGuid().ToString("N"));
    public JobTests(LicenceServerProcess server) {
      this.server = server;
      Directory.CreateDirectory(Path.Combine(home, "tmp"));
      // In-process calls such as SaveLease also write under the test folder.
      Core.TestRoot = home;
    }
    public void Dispose() {
      Core.TestRoot = null;
      Core.ServerOverride = null;
      try { Directory.Delete(home, true); } catch { }
    }

    /// <summary>
    /// Each argument is wrapped in double quotes without escaping, and the call returns all of
    /// standard output together with the exit code.
    /// </summary>
    string Setup(string exe, out int exit, params string[] args) {
      var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
      psi.EnvironmentVariables["HOME"] = home;
      psi.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
      // With the XDG variables removed, Mono's folder lookups fall back to paths under HOME, such
      // as the .local/share folder the uninstall test installs into.
      psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
      psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
      psi.EnvironmentVariables["GX_SERVER"] = server.Url;
      using (var p = Process.Start(psi)) {
        // Closing stdin means any prompt reads end of input instead of waiting.
        p.StandardInput.Close();
        // A relaunched copy shares this output, so reading to its end waits for that copy too.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        exit = p.ExitCode;
        return output;
      }
    }
    static string Built { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gx-setup.exe"); } }

    [Fact]
    public void OnlineActivationChecksTheCodeThenIsRefusedByTheServer() {
      int exit;
      // "abc" fails the code format before any request is made.
      Assert.Contains("20 letters and digits", Setup(Built, out exit, "abc"));
      Assert.Equal(1, exit);
      // Lower case letters and spaces still pass the format check, so the code reaches the server
      // and is refused.
      Assert.Contains(Refused, Setup(Built, out exit, "abcde fghij klmno pqrst"));
      Assert.Equal(1, exit);
    }

    [Fact]
    public void ActivationFileRunsFromALoneCopyAndRefusesAnUnsignedLease() {
      // gx-setup.exe is copied alone into a new folder with nothing from the build output beside
      // it, and it must still run.
      string alone = Path.Combine(home, "pen");
      Directory.CreateDirectory(alone);
      File.Copy(Built, Path.Combine(alone, "gx-setup.exe"));
      string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"app\":\"emrs\",\"device\":\"x\",\"latest\":\"1.0.0\"}"));
      // The lease has two dot-separated parts: a base64 payload and a 64-byte signature of zeros.
      // It passes the split, so the refusal comes from the Ed25519 check.
      File.WriteAllText(Path.Combine(alone, "activation.json"), "{\"lease\":\"" + payload + "." + Convert.ToBase64String(new byte[64]) + "\",\"package_key\":\"AAAA\"}");
      int exit;
      Assert.Contains("The licence is not genuine.", Setup(Path.Combine(alone, "gx-setup.exe"), out exit, Path.Combine(alone, "activation.json")));
      Assert.Equal(1, exit);
    }

    [Fact]
    public void UpdateNeedsASavedCodeAndGoesOnlineWithIt() {
      int exit;
      // With nothing saved under HOME, /update stops before any request is made.
      Assert.Contains("No licence code is saved", Setup(Built, out exit, "/update"));
      Assert.Equal(1, exit);
      Core.SaveLease("ABCDE-FGHIJ-KLMNO-PQRST", "lease", false);
      Core.ServerOverride = server.Url;
      Assert.Equal(Refused, Assert.Throws<UserError>(() => Core.Update((text, pct) => { })).Message);
    }

    [Fact]
    public void UninstallFromInsideTheInstallFolderRelaunchesFromATempCopy() {
      string installed = Path.Combine(home, ".local", "share", "Programs", "gx-results");
      Directory.CreateDirectory(installed);
      File.Copy(Built, Path.Combine(installed, "gx-setup.exe"));
      int exit;
      File.WriteAllText(Path.Combine(home, "activation.json"), "{}");
      // A drive root such as E:\ reaches the temp copy as one argument; Setup quotes plainly, so its backslash is doubled here.
      Assert.Contains("This is not an activation file.", Setup(Path.Combine(installed, "gx-setup.exe"), out exit, Path.Combine(home, "activation.json"), @"E:\\"));
      Assert.Contains("Uninstalled.", Setup(Path.Combine(installed, "gx-setup.exe"), out exit, "/uninstall"));
      Assert.Equal(0, exit);
      // Each of the two runs from inside the install folder leaves one gx-setup-*.exe copy in the
      // temp folder.
      Assert.Equal(2, Directory.GetFiles(Path.Combine(home, "tmp"), "gx-setup-*.exe").Length);
      Assert.False(Directory.Exists(installed));
    }

    [Fact]
    public void ServerRefusalsAndNoConnectionGiveTheirMessages() {
      // Codes 409 and 503 get fixed messages. Any other code gives the body's "error" value, or
      // "error N" when the body has none.
      Assert.StartsWith("This licence is already used", Core.ServerError(409, new Dictionary<string, object>()));
      Assert.StartsWith("No version is ready", Core.ServerError(503, new Dictionary<string, object>()));
      Assert.Equal("The licence server said: gone", Core.ServerError(410, new Dictionary<string, object> { { "error", "gone" } }));
      Assert.Equal("The licence server said: error 500", Core.ServerError(500, new Dictionary<string, object>()));
      // The port was just freed and nothing listens on it, so the connection fails.
      Core.ServerOverride = "http://127.0.0.1:" + LicenceServerProcess.FreePort();
      Assert.StartsWith("Could not reach the licence server.", Assert.Throws<UserError>(() => Core.Run("ABCDE-FGHIJ-KLMNO-PQRST", null, null, (text, pct) => { })).Message);
    }
  }
}
