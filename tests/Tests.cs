/*
 * xUnit tests for the measurement core, report saving and comparison, command-line exit codes, the
 * update check with its 90-day deadline, tool profiles and tool installation runs. All tests share
 * static AppRuntime settings and per-user registry keys. Each test therefore calls Fresh first to
 * get an empty state root and no registry mirror. Tests that need the network call Serve, which
 * points the version and download URLs at a local HTTP listener on a free port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LaptopSammlerTest;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

public class Tests {
  /// <summary>
  /// Mirror is the HKCU key where the update check copies its status. Uninstall is the per-user
  /// uninstall prefix; tests add or delete entries there to make a tool look installed or missing.
  /// </summary>
  const string Mirror=@"Software\ZensatraSoftware\LaptopSammlerTest", Uninstall=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
  static Tests() { StandIn.Launcher.Patch(); }

  // A new state root and no registry mirror, as on a machine where the program never ran.
  static string Fresh() {
    // Passing false makes the delete a no-op when the key does not exist yet.
    Registry.CurrentUser.DeleteSubKeyTree(Mirror,false);
    // The GUID in "N" form gives every call its own directory, so reports, profiles and status
    // files from earlier tests are never seen.
    AppRuntime.StateRoot=Path.Combine(Path.GetTempPath(),"lst-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(AppRuntime.StateRoot);
    AppRuntime.OfflineMode=false; return AppRuntime.StateRoot;
  }
  /// <summary>
  /// Binding port 0 lets the OS pick an unused port; the listener is stopped again, so nothing
  /// answers there until Serve starts a server.
  /// </summary>
  static int FreePort() { var l=new TcpListener(IPAddress.Loopback,0); l.Start(); int port=((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
  static HttpListener Serve(string version) {
    int port=FreePort(); AppRuntime.VersionUrl="http://127.0.0.1:"+port+"/version.txt"; AppRuntime.DownloadBase="http://127.0.0.1:"+port+"/downloads";
    return StandIn.Server.Start(port,version);
  }
  /// <summary>
  /// Program.Main is static and non-public, so it is invoked by reflection. The args array is
  /// wrapped in object[] so it arrives as the single parameter, and the returned object is the exit
  /// code.
  /// </summary>
  static int Cli(params string[] args) { return (int)typeof(MainForm).Assembly.GetType("LaptopSammlerTest.Program").GetMethod("Main",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.NonPublic).Invoke(null,new object[]{args}); }
  static Dictionary<string,object> Observe() { return Core.Run("Test",Path.GetTempPath(),false,2,10,"Ohne Akku",s=>{},CancellationToken.None); }

  [Fact] public void ObserveReportsSamplesCpuAndRamOfThisMachine() {
    var r=Observe();
    // The cast requires the sample list to be exactly List<Dictionary<string,object>>; any other
    // type throws here.
    Assert.NotEmpty((List<Dictionary<string,object>>)r["Messpunkte"]);
    Assert.True(Convert.ToDouble(r["RAM_GiB"])>0 && Convert.ToDouble(r["RAM_Frei_Min_GiB"])>0 && Convert.ToDouble(r["Kerne"])>0);
    Assert.InRange(Convert.ToDouble(r["CPU_Mittel_Prozent"]),0,100);
    // Assert.Equal on object compares the boxed value, so the result must be a double equal to
    // 175.2, not a decimal or a string.
    Assert.Equal(175.2,r["Stromkosten_5J_EUR"]);
  }

  [Fact] public void CpuTestMeasuresAndCancels() {
    Assert.True(Core.Cpu(2,1,CancellationToken.None)>0);
    // An already cancelled token must raise OperationCanceledException instead of returning a
    // measurement.
    Assert.Throws<OperationCanceledException>(()=>Core.Cpu(1,5,new CancellationToken(true)));
  }

  [Fact] public void WriteTestChecksSpaceAndRemovesOnlyItsOwnFile() {
    string dir=Fresh(); File.WriteAllText(Path.Combine(dir,"own.txt"),"x");
    Assert.True(Core.Disk(dir,CancellationToken.None)>0);
    // ThrowsAny also accepts derived types such as TaskCanceledException.
    Assert.ThrowsAny<OperationCanceledException>(()=>Core.Disk(dir,new CancellationToken(true)));
    // Only the pre-existing file remains, so Disk deletes its own test file, including when it was
    // cancelled.
    Assert.Equal(new[]{"own.txt"},Directory.GetFiles(dir).Select(Path.GetFileName));
  }

  [Fact] public void SaveComparesAllReportsAndRefusesForeignOnes() {
    string dir=Fresh(); var r=Observe();
    // Two saves give three CSV lines: one header plus one row per report.
    Core.Save(r,dir); Core.Save(r,dir);
    Assert.Equal(3,File.ReadAllLines(Path.Combine(dir,"Vergleich.csv")).Length);
    Assert.Contains("<td class='num'>10</td>",File.ReadAllText(Path.Combine(dir,"Vergleich.html")));
    // A LaptopTest-*.json file with another Schema makes Compare throw, and the message names that
    // file.
    File.WriteAllText(Path.Combine(dir,"LaptopTest-fremd.json"),"{\"Schema\":\"anders\"}");
    Assert.Contains("fremd",Assert.Throws<IOException>(()=>Core.Compare(dir)).Message);
  }

  [Fact] public void CommandLineHelpCompareAndWrongValues() {
    string dir=Fresh(); Core.Save(Observe(),dir);
    Assert.Equal(0,Cli("--help"));
    Assert.Equal(0,Cli("--compare","--offline","--out",dir,"--state-root",dir));
    Assert.True(File.Exists(Path.Combine(dir,"Vergleich.json")));
    // Exit code 2 covers a non-numeric value, an option missing its value and an unknown option.
    Assert.Equal(2,Cli("--observe","--seconds","abc"));
    Assert.Equal(2,Cli("--observe","--out"));
    Assert.Equal(2,Cli("--unbekannt"));
  }

  [Fact] public void NewerVersionGivesDeadlineWithoutBlock() {
    Fresh(); using(Serve("9.0")) {
      var n=AppRuntime.CheckUpdate(false);
      // A newer version is reported with a deadline of today plus 90 days in dd.MM.yyyy form, but
      // does not block yet.
      Assert.False(n.Blocked); Assert.Contains("9.0",n.Message); Assert.Contains(DateTime.Today.AddDays(90).ToString("dd.MM.yyyy"),n.Message);
      Assert.Contains("Id=v2-",File.ReadAllText(Path.Combine(AppRuntime.StateRoot,"update-status.ini")));
    }
  }

  [Fact] public void CurrentVersionGivesNoMessage() {
    Fresh(); using(Serve(Core.Version)) Assert.Equal("",AppRuntime.CheckUpdate(false).Message);
  }

  [Fact] public void FailedFetchStartsNoDeadline() {
    Fresh(); AppRuntime.VersionUrl="http://127.0.0.1:"+FreePort()+"/version.txt";
    var n=AppRuntime.CheckUpdate(false);
    Assert.False(n.Blocked); Assert.Contains("fehlgeschlagen",n.Message);
    // A failed fetch still writes the status file, but without FirstSeen, so no deadline clock
    // starts.
    Assert.DoesNotContain("FirstSeen",File.ReadAllText(Path.Combine(AppRuntime.StateRoot,"update-status.ini")));
  }

  [Fact] public void DeadlineAfter90DaysBlocksOfflineAndSurvivesEitherCopy() {
    // FirstSeen 91 days back is one day past the 90-day window.
    string old="Newest=9.0\nFirstSeen="+DateTime.Today.AddDays(-91).ToString("yyyy-MM-dd");
    File.WriteAllText(Path.Combine(Fresh(),"update-status.ini"),old);
    Assert.True(AppRuntime.CheckUpdate(true).Blocked);
    // The check mirrored the status in the registry: a new state root without the file stays blocked.
    string root=AppRuntime.StateRoot; AppRuntime.StateRoot=root+"-neu";
    Assert.True(AppRuntime.CheckUpdate(true).Blocked);
    // Exit code 3 is the blocked result on the command line.
    Assert.Equal(3,Cli("--observe","--offline","--state-root",root+"-neu"));
    Registry.CurrentUser.DeleteSubKeyTree(Mirror);
    // With the mirror gone, the original file alone still blocks. This check writes the mirror
    // again, hence the second delete.
    AppRuntime.StateRoot=root; Assert.True(AppRuntime.CheckUpdate(true).Blocked);
    Registry.CurrentUser.DeleteSubKeyTree(Mirror);
  }

  [Fact] public void DefaultSelectionHasSixteenOfTwenty() {
    Fresh(); var p=ToolSelection.Load();
    Assert.Equal(20,ToolSelection.Catalogue.Length); Assert.Equal(16,p.Selected.Count); Assert.True(p.UpdateExisting);
    Assert.DoesNotContain("7-Zip",p.Selected); Assert.Contains("Total Commander",p.Selected);
  }

  [Fact] public void ProfileExportImportRoundTripsAndBrokenFileIsRefused() {
    string dir=Fresh(), file=Path.Combine(dir,"export.ini");
    ToolSelection.Write(new ToolProfile{Selected={"VLC","Codex"},UpdateExisting=false},ToolSelection.ProfilePath);
    Assert.Equal(0,Cli("--export-tool-profile",file,"--state-root",dir));
    // Cli with --state-root leaves AppRuntime.StateRoot at that directory, so the following Load
    // reads the imported profile.
    Assert.Equal(0,Cli("--import-tool-profile",file,"--state-root",dir+"/zweiter"));
    var p=ToolSelection.Load();
    Assert.Equal(new[]{"Codex","VLC"},p.Selected.OrderBy(s=>s)); Assert.False(p.UpdateExisting);
    // A profile naming an unknown tool is refused with exit code 1, and the profile imported
    // before stays unchanged.
    File.WriteAllText(file,"[Werkzeuge]\nUnbekannt=1");
    Assert.Equal(1,Cli("--import-tool-profile",file,"--state-root",dir+"/zweiter"));
    Assert.Equal(new[]{"Codex","VLC"},ToolSelection.Load().Selected.OrderBy(s=>s));
  }

  [Fact] public void InventoryFindsRegisteredToolAndReportsMissingOne() {
    Fresh(); Registry.CurrentUser.DeleteSubKeyTree(Uninstall+"Everything",false);
    using(var k=Registry.CurrentUser.CreateSubKey(Uninstall+"7-Zip")) { k.SetValue("DisplayName","7-Zip 24.09 (x64)"); k.SetValue("DisplayVersion","24.09"); }
    string text=ToolSelection.InventoryText();
    // "[x]" marks selected tools and "[ ]" unselected ones; found entries show DisplayName
    // followed by DisplayVersion.
    Assert.Contains("[ ] 7-Zip: gefunden: 7-Zip 24.09 (x64) 24.09",text); Assert.Contains("[ ] Everything: nicht gefunden",text); Assert.Contains("[x] Total Commander:",text);
    Registry.CurrentUser.DeleteSubKeyTree(Uninstall+"7-Zip");
  }

  /// <summary>
  /// Writes the profile under the current state root, then runs the tools. texts collects every
  /// progress line, and each lets a test react in the middle of a run.
  /// </summary>
  static int RunTools(bool updateExisting,List<string> texts,Action<string> each,params string[] tools) {
    ToolSelection.Write(new ToolProfile{Selected=new HashSet<string>(tools),UpdateExisting=updateExisting},ToolSelection.ProfilePath);
    return AppRuntime.RunTools(false,t=>{texts.Add(t);each(t);});
  }

  [Fact] public void ToolRunInstallsMissingToolSkipsItWithOptionOffAndNeverDowngrades() {
    Fresh(); Registry.CurrentUser.DeleteSubKeyTree(Uninstall+"VLC",false); var texts=new List<string>();
    using(Serve(Core.Version)) {
      Assert.Equal(0,RunTools(true,texts,t=>{},"VLC"));
      Assert.NotNull(ToolSelection.Find(ToolSelection.Catalogue.First(t=>t.Name=="VLC")));
      Assert.StartsWith("Werkzeug 1/1: VLC",texts[0]); Assert.Contains("VLC: installiert (VLC 1.0.0.0)",texts.Last());
      // With UpdateExisting off, an installed tool is skipped. With it on, an installer whose
      // version equals the installed one is not run.
      Assert.Equal(0,RunTools(false,texts,t=>{},"VLC"));
      Assert.Contains("VLC: vorhanden (VLC 1.0.0.0), übersprungen.",texts.Last());
      Assert.Equal(0,RunTools(true,texts,t=>{},"VLC"));
      Assert.Contains("VLC: aktuell (1.0.0.0); Installer 1.0.0.0 nicht neuer",texts.Last());
    }
  }

  [Fact] public void ToolRunStopsAfterCurrentInstallerOnCancel() {
    Fresh(); foreach(string t in new[]{"7-Zip","Everything","VLC"}) Registry.CurrentUser.DeleteSubKeyTree(Uninstall+t,false);
    var texts=new List<string>();
    // Cancel is requested once 7-Zip reports installed; the next tool, Everything, is reported as
    // cancelled and not installed, and the result is non-zero.
    using(Serve(Core.Version)) Assert.NotEqual(0,RunTools(true,texts,t=>{if(t.Contains("7-Zip: installiert"))AppRuntime.RequestToolCancel();},"7-Zip","Everything","VLC"));
    Assert.Contains("Everything: abgebrochen",texts.Last());
    Assert.Null(ToolSelection.Find(ToolSelection.Catalogue.First(t=>t.Name=="Everything")));
  }

  [Fact] public void FailedDownloadGivesNonZeroResult() {
    Fresh(); Registry.CurrentUser.DeleteSubKeyTree(Uninstall+"PowerToys",false); var texts=new List<string>();
    // Nothing listens on this port, so the download fails and the run returns non-zero.
    AppRuntime.DownloadBase="http://127.0.0.1:"+FreePort()+"/downloads";
    Assert.NotEqual(0,RunTools(true,texts,t=>{},"PowerToys"));
    Assert.Contains("PowerToys: Download fehlgeschlagen",texts.Last());
  }
}
