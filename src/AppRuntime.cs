using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;

namespace LaptopSammlerTest {
  /// <summary>Result of the start-up check; Message is "" when there is nothing to say.</summary>
  internal sealed class UpdateNotice { public bool Blocked; public string Message=""; }

  internal static class AppRuntime {
    public static string StateRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZensatraSoftware","LaptopSammlerTest");
    public static bool SkipTools,OfflineMode;
    public static string VersionUrl=ConfigurationManager.AppSettings["VersionUrl"]??"", DownloadBase=ConfigurationManager.AppSettings["DownloadBase"]??"";
    public static string Reports { get { return Path.Combine(StateRoot,"Berichte"); } }
    const string Site="https://www.jostjahn.de/zensatra-software/LaptopSammlerTest/", Mirror=@"Software\ZensatraSoftware\LaptopSammlerTest";
    static string StatusPath { get { return Path.Combine(StateRoot,"update-status.ini"); } }
    static volatile bool cancelTools;

    // Missing parts count as 0, so 24.9 and 24.9.0.0 are the same version.
    static Version V(string text) { Version v; return Version.TryParse(text??"",out v)?new Version(v.Major,v.Minor,Math.Max(v.Build,0),Math.Max(v.Revision,0)):new Version(0,0,0,0); }
    static string Get(Dictionary<string,string> s,string key) { return s.ContainsKey(key)?s[key]:""; }

    /// <summary>
    /// Reads the status file and its registry mirror together: the ID of either copy, the newest
    /// version and the latest fetch of both, and the earliest first-seen day, so removing one copy
    /// never resets a deadline.
    /// </summary>
    static Dictionary<string,string> ReadStatus() {
      var copies=new List<Dictionary<string,string>>{new Dictionary<string,string>(),new Dictionary<string,string>()};
      if(File.Exists(StatusPath)) foreach(string l in File.ReadAllLines(StatusPath)) { int i=l.IndexOf('='); if(i>0) copies[0][l.Substring(0,i)]=l.Substring(i+1); }
      using(var k=Registry.CurrentUser.OpenSubKey(Mirror)) if(k!=null) foreach(string n in k.GetValueNames()) copies[1][n]=Convert.ToString(k.GetValue(n));
      var s=new Dictionary<string,string>();
      foreach(var copy in copies) foreach(var kv in copy) {
        string old=Get(s,kv.Key);
        if(old=="" || (kv.Key=="Newest" && V(kv.Value)>V(old)) || (kv.Key=="FirstSeen" && string.CompareOrdinal(kv.Value,old)<0) || (kv.Key=="LastFetch" && string.CompareOrdinal(kv.Value,old)>0)) s[kv.Key]=kv.Value;
      }
      return s;
    }

    public static UpdateNotice CheckUpdate(bool offline) {
      var s=ReadStatus(); string today=DateTime.Today.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture), error=null;
      if(Get(s,"Id")=="") s["Id"]="v2-"+Guid.NewGuid().ToString("N");
      // At most one fetch a day; a failed fetch records nothing but the error, so it starts no deadline.
      if(!offline && Get(s,"LastFetch")!=today) try {
        string text; using(var web=new WebClient()) text=web.DownloadString(VersionUrl+(VersionUrl.Contains("?")?"&":"?")+"id="+Uri.EscapeDataString(s["Id"])).Trim();
        Version found; if(!Version.TryParse(text,out found)) throw new InvalidDataException("Ungültige Versionsangabe: "+text);
        if(found>V(Core.Version) && (V(Get(s,"Newest"))<=V(Core.Version) || Get(s,"FirstSeen")=="")) s["FirstSeen"]=today;
        if(found>V(Get(s,"Newest"))) s["Newest"]=text;
        s["LastFetch"]=today;
      } catch(Exception ex) { error="Versionsabruf fehlgeschlagen: "+ex.Message+" Daraus entsteht keine Frist."; }
      Directory.CreateDirectory(StateRoot);
      File.WriteAllLines(StatusPath,s.Select(kv=>kv.Key+"="+kv.Value));
      using(var k=Registry.CurrentUser.CreateSubKey(Mirror)) foreach(var kv in s) k.SetValue(kv.Key,kv.Value);
      var notice=new UpdateNotice{Message=error??""}; DateTime first;
      if(V(Get(s,"Newest"))>V(Core.Version) && DateTime.TryParseExact(Get(s,"FirstSeen"),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out first)) {
        // A newer version must be installed within 90 days of the day it was first seen.
        string last=first.AddDays(90).ToString("dd.MM.yyyy"); notice.Blocked=DateTime.Today>first.AddDays(90);
        notice.Message=(notice.Message+" "+(notice.Blocked
          ?"Version "+s["Newest"]+" ist seit dem "+first.ToString("dd.MM.yyyy")+" bekannt; die 90-Tage-Frist endete am "+last+". Tests und Werkzeuge bleiben gesperrt, bis die neue Version installiert ist: "+Site
          :"Neue Version "+s["Newest"]+" verfügbar (erkannt am "+first.ToString("dd.MM.yyyy")+"). Bitte bis spätestens "+last+" installieren: "+Site)).Trim();
      }
      return notice;
    }

    public static void RequestToolCancel() { cancelTools=true; }

    /// <summary>
    /// Checks every selected tool in catalogue order and installs what is missing (and, with the
    /// option on, updates what is there). The progress text is the status line followed by one
    /// result line per tool; with console true each line is also written to the console. Returns 0
    /// when every selected tool ends installed.
    /// </summary>
    public static int RunTools(bool console,Action<string> progress) {
      cancelTools=false;
      var profile=ToolSelection.Load(); var chosen=ToolSelection.Catalogue.Where(t=>profile.Selected.Contains(t.Name)).ToList();
      // The inventory is read once for the run; only a tool whose installer ran is looked up again.
      var lines=new List<string>(); var inventory=ToolSelection.Inventory(new List<string>()); int open=0;
      Action<string> show=delegate(string status) { if(console) Console.WriteLine(status); if(progress!=null) progress(status+"\r\n"+string.Join("\r\n",lines)); };
      for(int i=0;i<chosen.Count;i++) {
        bool present=false; string step="Werkzeug "+(i+1)+"/"+chosen.Count+": ";
        if(cancelTools) lines.Add(chosen[i].Name+": abgebrochen, nicht geprüft.");
        else { show(step+chosen[i].Name+" wird geprüft …"); lines.Add(chosen[i].Name+": "+Install(chosen[i],profile.UpdateExisting,inventory,out present)); show("["+Core.Stamp+"] "+step+lines.Last()); }
        if(!present) open++;
      }
      show("["+Core.Stamp+"] Werkzeugprüfung beendet: "+(chosen.Count-open)+" von "+chosen.Count+" Werkzeugen installiert.");
      return open==0?0:1;
    }

    static string Install(Tool tool,bool updateExisting,List<string[]> inventory,out bool present) {
      string[] found=ToolSelection.Find(tool,inventory); present=found!=null;
      if(present && !updateExisting) return "vorhanden ("+found[0]+" "+found[1]+"), übersprungen.";
      if(present && (tool.Name=="ChatGPT" || tool.Name=="Codex") && Process.GetProcessesByName(tool.Name).Length>0) return "läuft gerade; Update übersprungen, das Programm wird nicht zwangsweise geschlossen.";
      var source=new Uri(tool.Url); string name=Path.GetFileName(source.LocalPath), dir=Path.Combine(StateRoot,"Installer",tool.Name);
      string file=Path.Combine(dir,name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)?name:tool.Name+"-Setup.exe");
      try { Directory.CreateDirectory(dir); using(var web=new WebClient()) web.DownloadFile(DownloadBase==""?tool.Url:DownloadBase.TrimEnd('/')+"/"+source.Host+source.PathAndQuery,file); }
      catch(Exception ex) { return "Download fehlgeschlagen: "+ex.Message; }
      // No downgrades: an installer whose file version is not newer than the installed version is not run.
      var info=FileVersionInfo.GetVersionInfo(file); var offer=new Version(info.FileMajorPart,info.FileMinorPart,info.FileBuildPart,info.FilePrivatePart);
      if(present && offer>new Version(0,0,0,0) && offer<=V(found[1])) return "aktuell ("+found[1]+"); Installer "+offer+" nicht neuer, nicht ausgeführt.";
      try { using(var p=Process.Start(new ProcessStartInfo(file,tool.Args){UseShellExecute=true})) p.WaitForExit(); }
      catch(Exception ex) { return "Installer fehlgeschlagen: "+ex.Message; }
      found=ToolSelection.Find(tool); present=found!=null;
      return present?"installiert ("+found[0]+" "+found[1]+").":"nach dem Installer nicht gefunden.";
    }
  }
}
