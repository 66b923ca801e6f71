/*
 * Collects hardware facts through WMI, can run short SHA-256 and disk-write benchmarks, and
 * samples system CPU load and free RAM over a timed window. The results go into one report
 * dictionary with German keys and a list of warnings. Run builds the report. Save writes it as a
 * JSON file and then calls Compare, which reads back every LaptopTest-*.json in that folder and
 * rebuilds Vergleich.html, .csv and .json from all of them. Query flattens WMI objects into
 * dictionaries, which Text, Num and Join read with the invariant culture, so a missing or
 * unparsable value becomes "" or 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LaptopSammlerTest {
  internal static class Core {
    public const string Version = "1.2.1";
    public static readonly string Home=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Saving and reading reports share this serializer, so its 16777216-character limit applies in
    /// both directions.
    /// </summary>
    static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16777216};

    /// <summary>
    /// The two 32-bit halves are combined into one 64-bit tick count, so differences between two
    /// readings stay exact.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Times { public uint Low; public uint High; public ulong Value { get { return ((ulong)High<<32)|Low; } } }
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetSystemTimes(out Times idle,out Times kernel,out Times user);

    public static string Stamp { get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); } }
    public static string Error(Exception ex) { return "["+Stamp+"] "+ex.Message+"\r\nDiese Fehlermeldung wurde vom Chat Kleinstrechner-Vergleich erzeugt."; }
    /// <summary>
    /// 24 × 365 × 5 gives 43,800 hours in five years; dividing by 1000 gives kWh, priced at 0.40
    /// each. Example: 10 W gives 438 kWh, costing 175.2.
    /// </summary>
    public static double Cost(double watts) { return Math.Round(watts*24*365*5/1000*0.4,2); }


    /// <summary>
    /// Each row maps every WMI property name to its raw value, which may be null; every
    /// ManagementObject is disposed after it is copied.
    /// </summary>
    public static List<Dictionary<string,object>> Query(string query) {
      var result=new List<Dictionary<string,object>>();
      using(var searcher=new ManagementObjectSearcher(query)) using(var items=searcher.Get()) {
        foreach(ManagementObject item in items) using(item) {
          var row=new Dictionary<string,object>();
          foreach(PropertyData p in item.Properties) row[p.Name]=p.Value;
          result.Add(row);
        }
      }
      return result;
    }
    /// <summary>
    /// A missing key and a null value both give "", so callers never receive null.
    /// </summary>
    static string Text(Dictionary<string,object> r,string key) { return r.ContainsKey(key)?Convert.ToString(r[key],CultureInfo.InvariantCulture):""; }
    /// <summary>
    /// Parsing uses NumberStyles.Any with the invariant culture; any text that fails to parse
    /// counts as 0.
    /// </summary>
    static double Num(Dictionary<string,object> r,string key) { double v; return double.TryParse(Text(r,key),NumberStyles.Any,CultureInfo.InvariantCulture,out v)?v:0; }
    /// <summary>
    /// Yields one entry per row, empty ones included, separated by "; ".
    /// </summary>
    static string Join(List<Dictionary<string,object>> rows,string key) { return string.Join("; ",rows.Select(r=>Text(r,key)).ToArray()); }

    /// <summary>
    /// Checks the drive that holds the full path, found through its root, and throws an IOException
    /// if its free space is below minimum bytes.
    /// </summary>
    static void CheckSpace(string path,long minimum) {
      string root=Path.GetPathRoot(Path.GetFullPath(path));
      var drive=new DriveInfo(root);
      if(drive.AvailableFreeSpace<minimum) throw new IOException("Zu wenig freier Speicher auf "+root+". Speicher freigeben und erneut versuchen.");
    }

    /// <summary>
    /// Requires 1 MiB free on the drive of each temp variable that is set; unset or empty variables
    /// are skipped.
    /// </summary>
    public static void CheckTemp() {
      foreach(string name in new[]{"TEMP","TMP"}) { string t=Environment.GetEnvironmentVariable(name); if(!string.IsNullOrEmpty(t)) CheckSpace(t,1048576); }
    }

    /// <summary>
    /// Each worker hashes the same fixed-seed 64 KiB block for the given number of seconds and
    /// keeps a local count. It adds that count to the shared total only once at the end. The result
    /// is MiB per second summed over all workers; for example, 8192 MiB over 4 s gives 2048.0.
    /// </summary>
    public static double Cpu(int workers,int seconds,CancellationToken token) {
      long bytes=0;
      var tasks=new List<Task>();
      for(int i=0;i<workers;i++) tasks.Add(Task.Factory.StartNew(delegate() {
        var block=new byte[65536]; new Random(123).NextBytes(block); long local=0;
        using(var sha=SHA256.Create()) {
          var sw=Stopwatch.StartNew();
          while(sw.Elapsed.TotalSeconds<seconds) { token.ThrowIfCancellationRequested(); sha.ComputeHash(block); local+=block.Length; }
        }
        Interlocked.Add(ref bytes,local);
      },token,TaskCreationOptions.LongRunning,TaskScheduler.Default));
      // A cancelled worker surfaces inside an AggregateException; the caller gets the cancel itself.
      try { Task.WaitAll(tasks.ToArray()); } catch(AggregateException) { token.ThrowIfCancellationRequested(); throw; }
      // Covers cancellation that arrives after every worker has already left its loop, so no rate
      // is returned for a cancelled run.
      token.ThrowIfCancellationRequested();
      return Math.Round(bytes/1048576.0/seconds,1);
    }

    /// <summary>
    /// Writes 128 MiB to a uniquely named temp file, using one random 1 MiB block repeated 128
    /// times. Write-through is set, and the run must finish within 20 s. At least 1 GiB must be
    /// free first. The rate is 128 divided by the elapsed seconds; for example, 2.0 s gives 64.0
    /// MiB/s.
    /// </summary>
    public static double Disk(string folder,CancellationToken token) {
      string file=Path.Combine(folder,"LaptopSammlerTest-"+Guid.NewGuid().ToString("N")+".tmp");
      CheckSpace(folder,1L<<30);
      var block=new byte[1048576]; using(var rng=RandomNumberGenerator.Create()) rng.GetBytes(block);
      // The file is deleted only after this call has created it. CreateNew throws if the name
      // already exists, so no other file is removed.
      bool created=false;
      try {
        var sw=Stopwatch.StartNew();
        using(var source=CancellationTokenSource.CreateLinkedTokenSource(token))
        using(var s=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None,1048576,FileOptions.WriteThrough|FileOptions.Asynchronous)) {
          created=true;
          // The linked source cancels either on the caller's token or after 20 s. Run tells these
          // two cases apart by checking the caller's token.
          source.CancelAfter(20000);
          for(int i=0;i<128;i++) { source.Token.ThrowIfCancellationRequested(); s.WriteAsync(block,0,block.Length,source.Token).GetAwaiter().GetResult(); }
          s.FlushAsync(source.Token).GetAwaiter().GetResult();
        }
        // The elapsed time is read after the stream is disposed, so it also includes opening,
        // flushing and closing the file.
        return Math.Round(128.0/sw.Elapsed.TotalSeconds,1);
      } finally { if(created && File.Exists(file)) File.Delete(file); }
    }

    /// <summary>
    /// Returns idle, kernel and user times in that order; callers index the array by these
    /// positions.
    /// </summary>
    static ulong[] CpuTimes() { Times i,k,u; if(!GetSystemTimes(out i,out k,out u)) throw new IOException("CPU-Auslastung konnte nicht gelesen werden."); return new[]{i.Value,k.Value,u.Value}; }

    /// <summary>
    /// Steps run in this order: temp and folder checks, hardware, power state, optional benchmarks,
    /// the observation loop, then derived figures and warnings. Each phase reports progress through
    /// status, and the token is checked throughout. If WMI returns no computer-system or
    /// operating-system row, First throws.
    /// </summary>
    public static Dictionary<string,object> Run(string label,string folder,bool benchmark,int seconds,double watts,string battery,Action<string> status,CancellationToken token,bool diskTest=false) {
      CheckTemp();
      folder=Path.GetFullPath(folder);
      if(!Directory.Exists(folder)) throw new IOException("Datenordner existiert nicht: "+folder);
      var r=new Dictionary<string,object>(); var warn=new List<string>();
      r["Schema"]="LaptopSammlerTest-1"; r["Version"]=Version; r["Datum"]=Stamp; r["Name"]=label;
      r["Modus"]=benchmark?"Kurztest (synthetische Last)":"Sammler-Beobachtung (Apps selbst starten)";
      r["MesszustandAkku"]=battery; r["Datenordner"]=folder;
      status("Hardware erfassen");
      var cs=Query("SELECT Manufacturer,Model FROM Win32_ComputerSystem").First();
      var os=Query("SELECT Caption,BuildNumber,TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem").First();
      var cpu=Query("SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor");
      r["Modell"]=Text(cs,"Manufacturer")+" "+Text(cs,"Model"); r["CPU"]=Join(cpu,"Name");
      // Cores are summed over all processor rows; threads come from the logical processor count
      // the runtime sees.
      r["Kerne"]=cpu.Sum(x=>Num(x,"NumberOfCores")); r["Threads"]=Environment.ProcessorCount;
      r["Windows"]=Text(os,"Caption")+" Build "+Text(os,"BuildNumber");
      // Dividing by 1048576 reads the value as KiB and gives GiB; for example, 16777216 gives
      // 16.0.
      r["RAM_GiB"]=Math.Round(Num(os,"TotalVisibleMemorySize")/1048576.0,2);
      r["Windows11Eignung"]="Nicht automatisch bestätigt. Microsoft PC Health Check für CPU/TPM/Secure Boot verwenden.";
      try {
        var mem=Query("SELECT Capacity,Speed FROM Win32_PhysicalMemory"); r["RAM_Module"]=mem.Count;
        // Capacity in bytes is divided by 2^30 for each module; for example, two 8589934592-byte
        // modules give "8 + 8".
        r["RAM_Module_GiB"]=string.Join(" + ",mem.Select(x=>(Num(x,"Capacity")/1073741824.0).ToString("0.##",CultureInfo.InvariantCulture)).ToArray());
        r["RAM_Steckplaetze_SMBIOS"]=Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(x=>Num(x,"MemoryDevices"));
        // This warning appears only when the module queries succeeded; a failure adds its own
        // warning instead.
        warn.Add("RAM-Steckplätze aus SMBIOS sind Herstellerangaben; verlöteten Speicher und Aufrüstgrenzen im Modellhandbuch prüfen.");
      } catch(Exception ex) { warn.Add("RAM-Modulabfrage nicht verfügbar: "+ex.Message); }
      // A failure here and on the next line leaves placeholder text and adds no warning.
      try { r["Bluetooth"]=Join(Query("SELECT Name FROM Win32_PnPEntity WHERE PNPClass='Bluetooth'"),"Name"); } catch { r["Bluetooth"]="Abfrage nicht verfügbar"; }
      try { r["Laufwerksmodelle"]=Join(Query("SELECT Model FROM Win32_DiskDrive"),"Model"); } catch { r["Laufwerksmodelle"]="Unbekannt"; }
      var drive=new DriveInfo(Path.GetPathRoot(folder));
      r["Datenlaufwerk"]=drive.Name; r["Laufwerkstyp"]=drive.DriveType.ToString();
      r["Daten_Kapazitaet_GB"]=Math.Round(drive.TotalSize/1e9,1); r["Daten_Frei_GB"]=Math.Round(drive.AvailableFreeSpace/1e9,1);
      // From the free space, 50 GB are held back, and the rest is divided by the daily intake of
      // 5000/365 ≈ 13.7 GB. Example: 500 GB free gives 450 / 13.7 ≈ 32.9 days; anything under 50
      // GB gives 0.
      r["Sammelpuffer_Tage_bei_5TB_Jahr"]=Math.Round(Math.Max(0,(drive.AvailableFreeSpace/1e9)-50)/(5000/365.0),1);
      if(drive.DriveType!=DriveType.Fixed) warn.Add("Gewähltes Datenlaufwerk wird nicht als festes lokales Laufwerk erkannt. Ein USB-Stick kann den Speichertest begrenzen.");
      var ps=SystemInformation.PowerStatus; r["Netzstrom"]=ps.PowerLineStatus.ToString();
      // Only a fraction from 0 to 1 becomes a percentage; any other reading is stored as null.
      r["Akku_Prozent"]=(ps.BatteryLifePercent>=0 && ps.BatteryLifePercent<=1)?(object)Math.Round(ps.BatteryLifePercent*100):null; r["Akku_Status"]=ps.BatteryChargeStatus.ToString();
      if(ps.PowerLineStatus!=PowerLineStatus.Online) warn.Add("Kein Netzbetrieb bestätigt. Für vergleichbare Messungen am Netzteil testen.");
      // Unknown is excluded first because its value has every flag bit set, which would include
      // Charging.
      if(ps.BatteryChargeStatus!=BatteryChargeStatus.Unknown && ((ps.BatteryChargeStatus & BatteryChargeStatus.Charging)!=0))
        warn.Add("Akku lädt laut Windows: Watt-Messung enthält möglicherweise Ladeleistung.");
      if(benchmark) {
        // The test runs once with a single worker and then with one worker per logical processor.
        status("CPU-Einzelthreadtest (4 Sekunden)"); r["SHA256_Einzel_MiB_s"]=Cpu(1,4,token);
        status("CPU-Mehrthreadtest (4 Sekunden)"); r["SHA256_Mehr_MiB_s"]=Cpu(Environment.ProcessorCount,4,token);
        if(diskTest) {
          status("Optionaler Schreibtest: 128 MiB, Zeitlimit 20 Sekunden");
          try { r["Schreiben_128MiB_MiB_s"]=Disk(folder,token); }
          catch(OperationCanceledException) { token.ThrowIfCancellationRequested(); warn.Add("Schreibtest nach 20 Sekunden abgebrochen. Kein Geschwindigkeitswert; Laufwerk beschäftigt oder langsam."); }
        }
        // The 10 s pause after the benchmarks can be cut short; WaitOne returns true only when the
        // token is signalled.
        if(token.WaitHandle.WaitOne(10000)) token.ThrowIfCancellationRequested();
        warn.Add("SHA-256 und 128-MiB-Schreiben sind Kurztests, kein Dauertest und kein Nachweis der App-Kompatibilität. Keine Temperatur-/SMART-Prüfung.");
      }
      var samples=new List<Dictionary<string,object>>();
      // The first sample's CPU share is measured against this baseline; after that, each sample
      // becomes the baseline for the next one.
      var a=CpuTimes(); var sw=Stopwatch.StartNew();
      while(sw.Elapsed.TotalSeconds<seconds){
        token.ThrowIfCancellationRequested();
        status("Beobachtung: "+(int)sw.Elapsed.TotalSeconds+" / "+seconds+" Sekunden. "+(benchmark?"Synthetischer Kurztest":"Deine Sammel-Apps sollten jetzt laufen."));
        // The wait is capped at 2 s and shortened to the time left, with a minimum of 1 ms. For
        // example, with 5 s total and 4.3 s elapsed, it waits 700 ms.
        int sleep=Math.Min(2000,Math.Max(1,(int)((seconds-sw.Elapsed.TotalSeconds)*1000)));
        if(token.WaitHandle.WaitOne(sleep)) token.ThrowIfCancellationRequested();
        // Kernel time includes idle time, so busy time is kernel plus user minus idle. For
        // example, a total of 4000 with 3000 idle gives 25.0%.
        var b=CpuTimes(); ulong total=(b[1]-a[1])+(b[2]-a[2]), idle=b[0]-a[0]; a=b;
        var ram=Query("SELECT FreePhysicalMemory FROM Win32_OperatingSystem").First();
        samples.Add(new Dictionary<string,object>{{"Sekunden",Math.Round(sw.Elapsed.TotalSeconds,1)},{"CPU_Prozent",total>0?Math.Round(100.0*(total-idle)/total,1):0},{"RAM_Frei_GiB",Math.Round(Num(ram,"FreePhysicalMemory")/1048576.0,2)}});
      }
      r["Beobachtung_Sekunden"]=Math.Round(sw.Elapsed.TotalSeconds,1); r["Messpunkte"]=samples;
      // Average, Max and Min need at least one sample, so seconds must be positive.
      r["CPU_Mittel_Prozent"]=Math.Round(samples.Average(x=>Num(x,"CPU_Prozent")),1); r["CPU_Max_Prozent"]=samples.Max(x=>Num(x,"CPU_Prozent"));
      r["RAM_Frei_Min_GiB"]=samples.Min(x=>Num(x,"RAM_Frei_GiB"));
      // A wattage of zero or less means it was not measured, so all three cost fields are set to
      // null.
      r["Steckdose_Watt"]=watts>0?(object)watts:null; r["Stromkosten_5J_EUR"]=watts>0?(object)Cost(watts):null;
      // For example, 20 W gives 350.4 − 140.16 = 210.24.
      r["Mehrkosten_zu_8W_5J_EUR"]=watts>0?(object)Math.Round(Cost(watts)-Cost(8),2):null;
      warn.Add("Stromkosten: gemessene mittlere Steckdosenleistung × 43.800 h × 0,40 €/kWh. Anschaffung 0 € für vorhandene Laptops; Umbauten/Reparaturen zusätzlich.");
      warn.Add("8-W-Vergleich ist eine Rechenannahme, kein Messwert eines bestimmten N100/N150. Externe Exportplatten nur enthalten, wenn mitgemessen.");
      warn.Add("Puffertage: aktueller freier Platz minus 50 GB Reserve bei 5 TB/Jahr. Apps mit eigener Mindestplatz-Prüfung gesondert prüfen (AllSky Global derzeit 1 TB).");
      // The 15 threshold lets 16 GB machines pass even when Windows reports slightly less visible
      // memory.
      if(Convert.ToDouble(r["RAM_GiB"])<15) warn.Add("Weniger als ungefähr 16 GB RAM: für alle Sammler gemeinsam möglicherweise zu knapp; Einzelgruppen können trotzdem passen.");
      // The RAM and CPU load warnings apply only in observation mode, where the user's own apps
      // produce the load.
      if(!benchmark && Convert.ToDouble(r["RAM_Frei_Min_GiB"])<3) warn.Add("Während der Beobachtung weniger als 3 GiB RAM frei: Sammler verteilen oder RAM erweitern.");
      if(!benchmark && Convert.ToDouble(r["CPU_Mittel_Prozent"])>80) warn.Add("Hohe mittlere CPU-Last: wenig Reserve für weitere Sammler.");
      warn.Add("Keine automatische Start-, Schlaf-, Energieplan- oder Systemeinstellungsänderung. Ein ausgeschaltetes Display darf den Rechner nicht schlafen legen.");
      r["Hinweise"]=warn; return r;
    }

    public static string Save(Dictionary<string,object> report,string output) {
      Directory.CreateDirectory(output); CheckSpace(output,1048576);
      // A local timestamp plus six GUID hex characters keeps names apart when two reports are
      // saved in the same second.
      string name="LaptopTest-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".json";
      string path=Path.Combine(output,name); File.WriteAllText(path,Json.Serialize(report),new UTF8Encoding(false));
      // The comparison is rebuilt right away. If any report in the folder is rejected, Save throws
      // even though its own file was already written.
      Compare(output); return path;
    }

    /// <summary>
    /// Uses the current culture, so numbers may show a decimal comma; the sort script handles this.
    /// </summary>
    static string H(object value) { return HttpUtility.HtmlEncode(Convert.ToString(value,CultureInfo.CurrentCulture)); }
    /// <summary>
    /// Every field is quoted and inner quotes are doubled; null becomes an empty quoted field.
    /// </summary>
    static string Csv(object value) { return "\""+Convert.ToString(value,CultureInfo.InvariantCulture).Replace("\"", "\"\"")+"\""; }

    public static string Compare(string output) {
      Directory.CreateDirectory(output);
      string[] cols={"Name","Modell","Modus","CPU","Threads","RAM_GiB","RAM_Frei_Min_GiB","CPU_Mittel_Prozent","SHA256_Einzel_MiB_s","SHA256_Mehr_MiB_s","Schreiben_128MiB_MiB_s","Daten_Frei_GB","Sammelpuffer_Tage_bei_5TB_Jahr","Steckdose_Watt","Stromkosten_5J_EUR","Mehrkosten_zu_8W_5J_EUR","MesszustandAkku","Datum"};
      var entries=new List<Dictionary<string,object>>();
      // The pattern matches only individual reports, so Vergleich.json is never read back as a
      // report.
      foreach(string path in Directory.GetFiles(output,"LaptopTest-*.json")) {
        var d=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));
        // A single file with a different schema stops the whole comparison.
        if(!d.ContainsKey("Schema") || Convert.ToString(d["Schema"])!="LaptopSammlerTest-1") throw new IOException("Unbekanntes Berichtsformat: "+Path.GetFileName(path));
        entries.Add(d);
      }
      if(entries.Count==0) throw new IOException("Keine LaptopTest-*.json-Berichte im gewählten Ordner.");
      var html=new StringBuilder("<!doctype html>\n<html lang='de'><meta charset='utf-8'><title>Laptop-Sammler-Test: Vergleich</title><style>body{font:15px Segoe UI,Arial;margin:24px;color:#18212a}table{border-collapse:collapse}th,td{padding:9px;border:1px solid #bbc;text-align:left;vertical-align:top}th{cursor:pointer;background:#e9eef4}td.num{text-align:right}.wrap{overflow:auto}p,li{max-width:1000px;hyphens:auto}pre{white-space:pre-wrap}</style><h1>Laptop-Sammler-Test – Vergleich</h1>");
      html.Append("<p>Stand: "+H(Stamp)+". Spaltenüberschrift zum Sortieren anklicken. Höhere SHA-256-Werte bedeuten mehr Leistung in diesem Test. Beobachtungen nur bei gleicher App-Belegung und ähnlicher Laufzeit vergleichen. Es gibt keine pauschale Gesamtnote.</p><p><a href='Vergleich.csv'>CSV herunterladen</a> · <a href='Vergleich.json'>JSON herunterladen</a></p><div class='wrap'><table id='t'><thead><tr>");
      foreach(string c in cols) html.Append("<th tabindex='0'>"+H(c)+"</th>"); html.Append("</tr></thead><tbody>");
      var csv=new StringBuilder(string.Join(";",cols.Select(Csv).ToArray())+"\r\n");
      foreach(var e in entries) {
        html.Append("<tr>"); var row=new List<string>();
        // A cell is right-aligned only when its deserialized value is a numeric type; a missing
        // key gives an empty cell.
        foreach(var c in cols) { var v=e.ContainsKey(c)?e[c]:null; bool num=v is double||v is int||v is decimal||v is long; html.Append("<td"+(num?" class='num'":"")+">"+H(v)+"</td>"); row.Add(Csv(v)); }
        csv.AppendLine(string.Join(";",row.ToArray())); html.Append("</tr>");
      }
      html.Append("</tbody></table></div><h2>Einzelberichte und Hinweise</h2>");
      foreach(var e in entries) {
        // Each report needs Name and Datum keys, because this indexer throws when a key is
        // missing.
        html.Append("<h3>"+H(e["Name"])+" – "+H(e["Datum"])+"</h3><pre>");
        // Measurement points are left out. Other collections are printed as JSON, and strings are
        // kept as text even though they are enumerable.
        foreach(var kv in e) if(kv.Key!="Messpunkte") html.Append(H(kv.Key)+": "+H(kv.Value is IEnumerable && !(kv.Value is string)?Json.Serialize(kv.Value):kv.Value)+"\n");
        html.Append("</pre>");
      }
      // Each header toggles between ascending and descending order and moves the rows. Cells are
      // compared as numbers only when both are non-empty and parse after their first comma becomes
      // a dot. Otherwise they are compared as German text.
      html.Append("<script>document.querySelectorAll('th').forEach((h,i)=>{let asc=true;function sort(){let b=document.querySelector('tbody');Array.from(b.rows).sort((a,c)=>{let x=a.cells[i].textContent,y=c.cells[i].textContent;let n=x.trim()!==''&&y.trim()!==''&&Number.isFinite(Number(x.replace(',','.')))&&Number.isFinite(Number(y.replace(',','.')));return(asc?1:-1)*(n?Number(x.replace(',','.'))-Number(y.replace(',','.')):x.localeCompare(y,'de'));}).forEach(r=>b.appendChild(r));asc=!asc;}h.onclick=sort;h.onkeydown=e=>{if(e.key==='Enter')sort();};});</script></html>");
      File.WriteAllText(Path.Combine(output,"Vergleich.html"),html.ToString(),new UTF8Encoding(false));
      File.WriteAllText(Path.Combine(output,"Vergleich.csv"),csv.ToString(),new UTF8Encoding(true));
      // All parsed reports are written together as one JSON array.
      File.WriteAllText(Path.Combine(output,"Vergleich.json"),Json.Serialize(entries),new UTF8Encoding(false));
      return Path.Combine(output,"Vergleich.html");
    }
  }
}
