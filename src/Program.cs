/*
 * Runs the installer from the command line: after the relaunch check and reading GX_SERVER into
 * Core.ServerOverride, it takes the first argument or asks for one, then uninstalls, updates, or
 * installs from an activation file or a licence code. A UserError prints its message and gives
 * exit code 1.
 */
using System;
using System.IO;

namespace GxSetup {
  internal static class Program {
    // gx-setup.exe CODE | ACTIVATION-FILE [PACKAGE] | /update | /uninstall; with no argument it asks.
    static int Main(string[] args) {
      // A true result ends this process at once with exit code 0.
      if (Core.RelaunchFromTemp(args)) return 0;
      Core.ServerOverride = Environment.GetEnvironmentVariable("GX_SERVER");
      Action<string, int> step = (text, pct) => Console.WriteLine(text);
      try {
        string arg = args.Length > 0 ? args[0] : null;
        if (arg == null) {
          Console.Write("Licence code, or the activation file's path: ");
          arg = (Console.ReadLine() ?? "").Trim().Trim('"');
        }
        if (arg == "/uninstall") { Core.Uninstall(); Console.WriteLine("Uninstalled."); return 0; }
        string version;
        if (arg == "/update") version = Core.Update(step);
        else if (File.Exists(arg)) version = Core.Run("", arg, args.Length > 1 ? args[1] : null, step);
        else {
          // Anything that is not an existing file is treated as a code, and an empty result from
          // NormCode means the code failed the format check.
          string code = Core.NormCode(arg);
          if (code == "") throw new UserError("A licence code is 20 letters and digits, such as ABCDE-FGHIJ-KLMNO-PQRST.");
          version = Core.Run(code, null, null, step);
        }
        Console.WriteLine("Installed version " + version + ".");
        return 0;
      } catch (UserError e) {
        Console.WriteLine(e.Message);
        return 1;
      }
    }
  }
}
