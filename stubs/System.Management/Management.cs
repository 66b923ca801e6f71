// Stand-in for Windows' WMI (System.Management), which Mono leaves unimplemented: just the members that
// the program calls. It parses the WQL that Core sends (SELECT columns FROM class [WHERE column='value'])
// and answers the classes Core asks for from /proc, /sys and /etc/os-release of this machine, in WMI's
// units. A class it cannot answer throws, as WMI does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management {
  public class ManagementObjectSearcher : IDisposable {
    readonly string query;
    public ManagementObjectSearcher(string queryString) { query=queryString; }
    public ManagementObjectCollection Get() {
      // Only one WHERE condition of the form column='value' is understood here, and anything else
      // is refused as invalid; WMI's WQL also takes AND, OR, LIKE and other comparisons.
      var m=Regex.Match(query,@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$",RegexOptions.IgnoreCase);
      if(!m.Success) throw new ManagementException("Ungültige Abfrage: "+query);
      var cols=m.Groups[1].Value.Split(',').Select(c=>c.Trim()).ToArray();
      var rows=Rows(m.Groups[2].Value).Where(r=>!m.Groups[3].Success||string.Equals(Convert.ToString(r.ContainsKey(m.Groups[3].Value)?r[m.Groups[3].Value]:null),m.Groups[4].Value,StringComparison.OrdinalIgnoreCase));
      // A selected column that the class row lacks comes back here as a property with a null
      // value, whereas WMI refuses a query naming an unknown property with an invalid-query
      // ManagementException.
      return new ManagementObjectCollection(rows.Select(r=>new ManagementObject(cols.Select(c=>new PropertyData(c,r.ContainsKey(c)?r[c]:null)).ToList())).ToList());
    }
    public void Dispose() {}

    static string Read(string path) { return File.Exists(path)?File.ReadAllText(path).Trim():null; }
    static Dictionary<string,string> Pairs(string path,char sep) {
      var d=new Dictionary<string,string>();
      foreach(var line in File.ReadAllLines(path)) { int i=line.IndexOf(sep); if(i>0 && !d.ContainsKey(line.Substring(0,i).Trim())) d[line.Substring(0,i).Trim()]=line.Substring(i+1).Trim().Trim('"'); }
      return d;
    }
    static ulong Kib(Dictionary<string,string> mem,string key) { return ulong.Parse(mem[key].Split(' ')[0]); }
    static IEnumerable<Dictionary<string,object>> Rows(string cls) {
      var mem=Pairs("/proc/meminfo",':'); var cpu=Pairs("/proc/cpuinfo",':');
      switch(cls.ToLowerInvariant()) {
        case "win32_computersystem":
          return new[]{new Dictionary<string,object>{{"Manufacturer",Read("/sys/class/dmi/id/sys_vendor")??""},{"Model",Read("/sys/class/dmi/id/product_name")??(Read("/proc/device-tree/model")??"").TrimEnd('\0')}}};
        case "win32_operatingsystem":
          return new[]{new Dictionary<string,object>{{"Caption",Pairs("/etc/os-release",'=')["PRETTY_NAME"]},{"BuildNumber",Read("/proc/sys/kernel/osrelease")},{"TotalVisibleMemorySize",Kib(mem,"MemTotal")},{"FreePhysicalMemory",Kib(mem,"MemAvailable")}}};
        case "win32_processor":
          // One row per processor package; cores are the distinct core ids in it.
          var topo=Directory.GetDirectories("/sys/devices/system/cpu","cpu*").Where(d=>Directory.Exists(d+"/topology")).Select(d=>new{Package=Read(d+"/topology/physical_package_id"),Core=Read(d+"/topology/core_id")}).ToList();
          string name=cpu.ContainsKey("model name")?cpu["model name"]:"CPU "+Read("/proc/sys/kernel/arch");
          return topo.GroupBy(t=>t.Package).Select(g=>new Dictionary<string,object>{{"Name",name},{"NumberOfCores",(uint)g.Select(t=>t.Core).Distinct().Count()},{"NumberOfLogicalProcessors",(uint)g.Count()}}).ToList();
        case "win32_pnpentity":
          return Directory.Exists("/sys/class/bluetooth")?Directory.GetDirectories("/sys/class/bluetooth").Select(d=>new Dictionary<string,object>{{"Name",Path.GetFileName(d)},{"PNPClass","Bluetooth"}}).ToList():new List<Dictionary<string,object>>();
        case "win32_diskdrive":
          return Directory.GetDirectories("/sys/block").Where(d=>Directory.Exists(d+"/device")).Select(d=>new Dictionary<string,object>{{"Model",Read(d+"/device/model")??Path.GetFileName(d)}}).ToList();
      }
      throw new ManagementException("Ungültige Klasse: "+cls);
    }
  }
  public class ManagementException : SystemException { public ManagementException(string message):base(message) {} }
  public class ManagementObjectCollection : IEnumerable, IDisposable {
    readonly List<ManagementObject> items;
    internal ManagementObjectCollection(List<ManagementObject> list) { items=list; }
    public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    public void Dispose() {}
    public class ManagementObjectEnumerator : IEnumerator, IDisposable {
      readonly List<ManagementObject> items; int index=-1;
      internal ManagementObjectEnumerator(List<ManagementObject> list) { items=list; }
      public ManagementBaseObject Current { get { return items[index]; } }
      object IEnumerator.Current { get { return Current; } }
      public bool MoveNext() { return ++index<items.Count; }
      public void Reset() { index=-1; }
      public void Dispose() {}
    }
  }
  public class ManagementBaseObject : IDisposable {
    readonly PropertyDataCollection properties;
    internal ManagementBaseObject(List<PropertyData> list) { properties=new PropertyDataCollection(list); }
    public virtual PropertyDataCollection Properties { get { return properties; } }
    public void Dispose() {}
  }
  public class ManagementObject : ManagementBaseObject { internal ManagementObject(List<PropertyData> list):base(list) {} }
  public class PropertyData {
    internal PropertyData(string name,object value) { Name=name; Value=value; }
    public string Name { get; private set; }
    public object Value { get; set; }
  }
  public class PropertyDataCollection : IEnumerable {
    readonly List<PropertyData> items;
    internal PropertyDataCollection(List<PropertyData> list) { items=list; }
    public PropertyDataEnumerator GetEnumerator() { return new PropertyDataEnumerator(items); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    public class PropertyDataEnumerator : IEnumerator {
      readonly List<PropertyData> items; int index=-1;
      internal PropertyDataEnumerator(List<PropertyData> list) { items=list; }
      public PropertyData Current { get { return items[index]; } }
      object IEnumerator.Current { get { return Current; } }
      public bool MoveNext() { return ++index<items.Count; }
      public void Reset() { index=-1; }
    }
  }
}
