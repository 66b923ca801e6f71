// Stand-in for a tool's installer: registers, in the user's own uninstall list (HKCU), the entry that the
// program's inventory then finds, named after the folder the program downloaded it into (the tool's
// name) and with this file's version.
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace StandIn {
  static class Installer {
    public static int Run(string[] args) {
      string exe=Assembly.GetExecutingAssembly().Location, name=Path.GetFileName(Path.GetDirectoryName(exe));
      using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+name)) {
        key.SetValue("DisplayName",name); key.SetValue("DisplayVersion",FileVersionInfo.GetVersionInfo(exe).FileVersion); key.SetValue("InstallArguments",string.Join(" ",args));
      }
      return 0;
    }
  }
}
