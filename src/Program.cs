/*
 * Reads the command line and takes one path through the program. Help, profile export and import,
 * the tool inventory and the selection dialog run without an update check. With no action option
 * the main window opens. Test, observe, compare and tools-only first pass the update check, and a
 * blocked check ends the run with 3. Main turns bad options or values into exit code 2 and a
 * cancelled or failed run into 1. Start must set the state root before anything derives a path
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LaptopSammlerTest {
  static class Program {
    /// <summary>
    /// A flag stands alone; an option in Values takes the following argument, which may not itself
    /// be any known option.
    /// </summary>
    static readonly string[] Flags={"--help","-h","--test","--observe","--compare","--tools-only","--inventory-tools","--choose-tools","--disk","--no-tools","--offline"};
    static readonly string[] Values={"--import-tool-profile","--export-tool-profile","--data","--out","--seconds","--watts","--name","--battery","--state-root"};

    [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);

    [STAThread]
    static int Main(string[] args) {
      // A WinExe has no console of its own; the command line's output goes to the console it was started from.
      if(args.Length>0) try { AttachConsole(-1); } catch(EntryPointNotFoundException) {}
      try { return Start(args); }
      catch(ArgumentException ex) { Console.Error.WriteLine(ex.Message); return 2; }
      catch(OperationCanceledException) { Console.Error.WriteLine("["+Core.Stamp+"] Abgebrochen; kein unvollständiger Bericht gespeichert."); return 1; }
      catch(Exception ex) { Console.Error.WriteLine(Core.Error(ex)); return 1; }
    }

    /// <summary>
    /// A repeated option keeps its last value, so --seconds 60 --seconds 90 gives 90. A value that
    /// is not an option passes here even when it starts with a dash, so --watts -5 is refused only
    /// later, by Number.
    /// </summary>
    public static Dictionary<string,string> Parse(string[] args) {
      var o=new Dictionary<string,string>();
      for(int i=0;i<args.Length;i++) {
        if(Flags.Contains(args[i])) o[args[i]]="";
        else if(!Values.Contains(args[i])) throw new ArgumentException("Unbekannte Option: "+args[i]+". --help zeigt alle Optionen.");
        else if(i+1==args.Length || Flags.Contains(args[i+1]) || Values.Contains(args[i+1])) throw new ArgumentException("Wert fehlt: "+args[i]+".");
        else { o[args[i]]=args[i+1]; i++; }
      }
      return o;
    }

    /// <summary>
    /// The fallback text goes through the same check as a given value. Parsing is culture-invariant
    /// and allows no thousands separators, so 1.5 passes and 1,5 is refused; the minimum itself is
    /// allowed.
    /// </summary>
    static double Number(Dictionary<string,string> o,string key,string fallback,double minimum) {
      double v; string text=o.ContainsKey(key)?o[key]:fallback;
      if(!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out v) || v<minimum) throw new ArgumentException("Ungültiger Wert für "+key+": "+text+".");
      return v;
    }

    public static int Start(string[] args) {
      var o=Parse(args);
      Func<string,string,string> get=(key,fallback)=>o.ContainsKey(key)?o[key]:fallback;
      if(o.ContainsKey("--help") || o.ContainsKey("-h")) { Console.WriteLine(MainForm.HelpText); return 0; }
      if(o.ContainsKey("--state-root")) AppRuntime.StateRoot=Path.GetFullPath(o["--state-root"]);
      AppRuntime.SkipTools=o.ContainsKey("--no-tools"); AppRuntime.OfflineMode=o.ContainsKey("--offline");
      // These checks run before the profile and inventory commands, so a bad --seconds or --watts
      // fails even a profile export.
      double seconds=Number(o,"--seconds","120",1), watts=Number(o,"--watts","0",0);
      // Only a given value can be fractional, since the fallback 120 is whole; 90.5 is refused
      // here and 90 passes.
      if(seconds!=Math.Floor(seconds)) throw new ArgumentException("Ungültiger Wert für --seconds: "+o["--seconds"]+".");
      string output=Path.GetFullPath(get("--out",AppRuntime.Reports));
      // Profile commands work locally: no install and no update check.
      if(o.ContainsKey("--export-tool-profile")) { ToolSelection.Write(ToolSelection.Load(),o["--export-tool-profile"]); Console.WriteLine("["+Core.Stamp+"] Profil exportiert: "+Path.GetFullPath(o["--export-tool-profile"])); return 0; }
      if(o.ContainsKey("--import-tool-profile")) { ToolSelection.Write(ToolSelection.Read(o["--import-tool-profile"]),ToolSelection.ProfilePath); Console.WriteLine("["+Core.Stamp+"] Profil gespeichert: "+ToolSelection.ProfilePath); return 0; }
      if(o.ContainsKey("--inventory-tools")) { Console.Write(ToolSelection.InventoryText()); return 0; }
      if(o.ContainsKey("--choose-tools")) { Application.EnableVisualStyles(); return ToolSelection.Choose(null)?0:1; }
      bool measure=o.ContainsKey("--test") || o.ContainsKey("--observe");
      if(!measure && !o.ContainsKey("--compare") && !o.ContainsKey("--tools-only")) { Application.EnableVisualStyles(); Application.Run(new MainForm()); return 0; }
      UpdateNotice notice=AppRuntime.CheckUpdate(AppRuntime.OfflineMode);
      if(notice.Message!="") Console.Error.WriteLine("["+Core.Stamp+"] "+notice.Message);
      if(notice.Blocked) return 3;
      if(o.ContainsKey("--tools-only")) {
        if(AppRuntime.OfflineMode) throw new ArgumentException("--tools-only lädt Werkzeuge aus dem Netz und ist mit --offline nicht möglich.");
        // Ctrl+C only sets the cancel flag. The process stays alive, a running installer finishes,
        // and the tools not yet reached are reported as not checked.
        Console.CancelKeyPress+=(s,e)=>{e.Cancel=true;AppRuntime.RequestToolCancel();};
        return AppRuntime.RunTools(true,null);
      }
      if(!measure) { Console.WriteLine("Vergleich: "+Core.Compare(output)); return 0; }
      using(var stop=new CancellationTokenSource()) {
        // Setting Cancel keeps the process alive so the run can stop on the token. The resulting
        // OperationCanceledException reaches Main, which returns 1 and saves no report.
        Console.CancelKeyPress+=(s,e)=>{e.Cancel=true;stop.Cancel();};
        Dictionary<string,object> r;
        // As in the GUI, a failure after Ctrl+C counts as cancelled, whatever form it takes.
        try { r=Core.Run(get("--name",Environment.MachineName),get("--data",Core.Home),o.ContainsKey("--test"),(int)seconds,watts,get("--battery","Nicht dokumentiert"),t=>Console.WriteLine("["+Core.Stamp+"] "+t),stop.Token,o.ContainsKey("--disk")); }
        catch(Exception) when(stop.IsCancellationRequested) { throw new OperationCanceledException(); }
        Console.WriteLine("Bericht: "+Core.Save(r,output));
        foreach(string h in (List<string>)r["Hinweise"]) Console.WriteLine("- "+h);
      }
      return 0;
    }
  }
}
