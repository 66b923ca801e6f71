// Entry of the stand-ins for what Windows and the web give the program here: `launch PROGRAM.exe ARGS`
// (Launcher.cs), `serve PORT VERSION|FILE` (Server.cs); any other call is a tool's installer (Installer.cs).
using System;
using System.Linq;

namespace StandIn {
  static class Program {
    static int Main(string[] args) {
      if(args.Length>1 && args[0]=="launch") return Launcher.Run(args[1],args.Skip(2).ToArray());
      if(args.Length>2 && args[0]=="serve") { Server.Start(int.Parse(args[1]),args[2]); Console.WriteLine("Stand-in-Server auf http://127.0.0.1:"+args[1]+"/"); System.Threading.Thread.Sleep(-1); }
      return Installer.Run(args);
    }
  }
}
