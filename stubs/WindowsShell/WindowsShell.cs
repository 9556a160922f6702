// A stand-in for the Windows shell's COM object "WScript.Shell", which Mono can't create. Mono's
// Microsoft.VisualBasic CreateObject finds this class by its ProgId in a DLL beside the running
// program. Save writes a plain text file naming the target and the rest, not the binary .lnk.
using System.IO;
using System.Runtime.InteropServices;

namespace GxSetup.Stubs {
  [ProgId("WScript.Shell")]
  public class WindowsShell {
    public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
  }
  public class Shortcut {
    readonly string path;
    public Shortcut(string path) { this.path = path; }
    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }
    public string Description { get; set; }
    public void Save() {
      File.WriteAllLines(path, new[] {
        "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
        "IconLocation=" + IconLocation, "Description=" + Description });
    }
  }
}
