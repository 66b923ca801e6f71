// Stand-in for Windows' power status, which Mono's X11 driver leaves unimplemented: runs the program in
// an AppDomain with the program's own .config after patching SystemInformation.PowerStatus (Lib.Harmony)
// to read /sys/class/power_supply; no supply there means mains power and no system battery. It also
// stands in for the Windows shell's opening of documents and web addresses (Process.Start of anything
// but an .exe), which Mono lacks, by handing them to xdg-open.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HarmonyLib;

namespace StandIn {
  public static class Launcher {
    public static int Run(string exe,string[] args) {
      exe=Path.GetFullPath(exe);
      var domain=AppDomain.CreateDomain("Programm",null,new AppDomainSetup{ApplicationBase=Path.GetDirectoryName(exe),ConfigurationFile=exe+".config"});
      domain.DoCallBack(Patch);
      // Mono raises Ctrl+C in the first AppDomain only; it is handed on to the program's own handlers.
      Console.CancelKeyPress+=delegate(object s,ConsoleCancelEventArgs e) { e.Cancel=true; domain.DoCallBack(Interrupt); };
      return domain.ExecuteAssembly(exe,args);
    }
    static void Interrupt() { typeof(Console).GetMethod("DoConsoleCancelEvent",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static).Invoke(null,null); }
    public static void Patch() {
      var harmony=new Harmony("standin");
      harmony.Patch(AccessTools.PropertyGetter(typeof(SystemInformation),"PowerStatus"),prefix:new HarmonyMethod(typeof(Launcher),nameof(Power)));
      harmony.Patch(AccessTools.Method(typeof(Process),"Start",new[]{typeof(string)}),prefix:new HarmonyMethod(typeof(Launcher),nameof(Open)));
    }
    static bool Open(string fileName,ref Process __result) {
      if(fileName.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) return true;
      __result=Process.Start(new ProcessStartInfo("xdg-open","\""+fileName+"\""){UseShellExecute=false}); return false;
    }
    static string Read(string dir,string name) { return File.Exists(Path.Combine(dir,name))?File.ReadAllText(Path.Combine(dir,name)).Trim():""; }
    static bool Power(ref PowerStatus __result) {
      var supplies=Directory.Exists("/sys/class/power_supply")?Directory.GetDirectories("/sys/class/power_supply"):new string[0];
      var mains=supplies.Where(d=>Read(d,"type")=="Mains").ToList();
      var battery=supplies.FirstOrDefault(d=>Read(d,"type")=="Battery" && Read(d,"scope")!="Device");
      var line=mains.Count==0?(battery!=null && Read(battery,"status")=="Discharging"?PowerLineStatus.Offline:PowerLineStatus.Online):mains.Any(d=>Read(d,"online")=="1")?PowerLineStatus.Online:PowerLineStatus.Offline;
      BatteryChargeStatus state=BatteryChargeStatus.NoSystemBattery; float percent=2.55f;
      if(battery!=null) {
        int capacity; percent=int.TryParse(Read(battery,"capacity"),out capacity)?capacity/100f:2.55f;
        state=percent>1?BatteryChargeStatus.Unknown:percent>0.66f?BatteryChargeStatus.High:percent<0.05f?BatteryChargeStatus.Critical:percent<0.33f?BatteryChargeStatus.Low:0;
        if(Read(battery,"status")=="Charging") state|=BatteryChargeStatus.Charging;
      }
      __result=(PowerStatus)Activator.CreateInstance(typeof(PowerStatus),System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance,null,new object[]{state,-1,percent,-1,line},null);
      return false;
    }
  }
}
