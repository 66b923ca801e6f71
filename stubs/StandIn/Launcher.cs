// Stand-in for Windows' power status, which Mono's X11 driver leaves unimplemented: runs the program in
// an AppDomain with the program's own .config after patching SystemInformation.PowerStatus (Lib.Harmony; no display needed) to
// read /sys/class/power_supply; no supply there means mains power and no system battery.
using System;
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
      return domain.ExecuteAssembly(exe,args);
    }
    public static void Patch() {
      new Harmony("standin.power").Patch(AccessTools.PropertyGetter(typeof(SystemInformation),"PowerStatus"),prefix:new HarmonyMethod(typeof(Launcher),nameof(Power)));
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
