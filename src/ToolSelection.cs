/*
 * Keeps the catalogue of installable tools and the user's choice among them, stored as an INI
 * profile under the state root, and recognises which tools are installed. Load falls back to the
 * preselection when no profile exists. Read starts from that preselection and lets the file
 * override it. Write stores every catalogue tool as 1 or 0, so a written profile reads back the
 * same. Inventory gathers name and version pairs from the registry, and Find matches a tool
 * against them by name prefix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LaptopSammlerTest {
  /// <summary>One catalogue entry; Find lists the name prefixes ('|'-separated) that recognise it once installed.</summary>
  internal sealed class Tool { public string Name,Url,Args,Find; public bool Default; }
  internal sealed class ToolProfile { public HashSet<string> Selected=new HashSet<string>(); public bool UpdateExisting=true; }

  internal static class ToolSelection {
    /// <summary>
    /// Find gets the name plus any extra prefixes, so ChatGPT with |OpenAI.ChatGPT becomes
    /// ChatGPT|OpenAI.ChatGPT and is recognised by either a DisplayName or a Store package name.
    /// </summary>
    static Tool T(string name,bool on,string url,string args,string find="") { return new Tool{Name=name,Default=on,Url=url,Args=args,Find=name+find}; }
    /// <summary>
    /// The catalogue's order is the order of the tool run, the profile file, the dialog and the
    /// inventory report; entries built with true form the preselection.
    /// </summary>
    public static readonly Tool[] Catalogue={
      T("Total Commander",true,"https://totalcommander.ch/1103/tcmd1103x32_64.exe","/AHMGDU"),
      T("TreeSize Free",true,"https://downloads.jam-software.de/treesize_free/TreeSizeFreeSetup.exe","/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"),
      T("EditPad Lite",true,"https://download.jgsoft.com/editpad/SetupEditPadLite8.exe","/SILENT"),
      T("IrfanView",true,"https://www.irfanview.info/files/iview470_x64_setup.exe","/silent /desktop=0 /group=1 /allusers=1"),
      T("ChatGPT",true,"https://get.microsoft.com/installer/download/9NT1R1C2HH7J","","|OpenAI.ChatGPT"),
      T("Codex",true,"https://get.microsoft.com/installer/download/9PLM9XGG6VKS","","|OpenAI.Codex"),
      T("Google Chrome",true,"https://dl.google.com/chrome/install/ChromeStandaloneSetup64.exe","/silent /install"),
      T("Mozilla Firefox",true,"https://download.mozilla.org/?product=firefox-latest-ssl&os=win64&lang=de","-ms"),
      T("Brave",true,"https://laptop-updates.brave.com/latest/winx64","--silent --system-level"),
      T("Google Drive",true,"https://dl.google.com/drive-file-stream/GoogleDriveSetup.exe","--silent"),
      T("Dropbox",true,"https://www.dropbox.com/download?plat=win&type=full","/S"),
      T("Microsoft OneDrive",true,"https://go.microsoft.com/fwlink/?linkid=844652","/silent"),
      T("MEGA",true,"https://mega.nz/MEGAsyncSetup64.exe","/S"),
      T("TeamViewer",true,"https://download.teamviewer.com/download/TeamViewer_Setup_x64.exe","/S"),
      T("RustDesk",true,"https://github.com/rustdesk/rustdesk/releases/download/1.4.1/rustdesk-1.4.1-x86_64.exe","--silent-install"),
      T("AnyDesk",true,"https://download.anydesk.com/AnyDesk.exe","--install \"C:\\Program Files (x86)\\AnyDesk\" --start-with-win --silent"),
      T("7-Zip",false,"https://www.7-zip.org/a/7z2409-x64.exe","/S"),
      T("Everything",false,"https://www.voidtools.com/Everything-1.4.1.1026.x64-Setup.exe","/S"),
      T("VLC",false,"https://get.videolan.org/vlc/3.0.21/win64/vlc-3.0.21-win64.exe","/L=1031 /S"),
      T("PowerToys",false,"https://github.com/microsoft/PowerToys/releases/download/v0.86.0/PowerToysUserSetup-0.86.0-x64.exe","/quiet /norestart")};
    const string UpdateKey="AuchVorhandeneAktualisieren", Uninstall=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    public static string ProfilePath { get { return Path.Combine(AppRuntime.StateRoot,"tool-selection.ini"); } }

    static ToolProfile Defaults() { var p=new ToolProfile(); foreach(var t in Catalogue) if(t.Default) p.Selected.Add(t.Name); return p; }
    /// <summary>
    /// A profile that Read refuses throws out of Load; only the dialog catches this and falls back
    /// to the preselection.
    /// </summary>
    public static ToolProfile Load() { return File.Exists(ProfilePath)?Read(ProfilePath):Defaults(); }

    /// <summary>Reads an INI profile; one that names no tool of the catalogue is refused.</summary>
    public static ToolProfile Read(string file) {
      // Tools the file does not mention keep their preselection: a file holding only 7-Zip=1
      // selects the preselected tools plus 7-Zip.
      var p=Defaults(); int known=0;
      foreach(string line in File.ReadAllLines(file)) {
        // Lines without '=' or starting with it, such as the section headers, are skipped. Keys
        // must match exactly, and only the value 1 means on, so yes or true count as off.
        int i=line.IndexOf('='); if(i<1) continue;
        string key=line.Substring(0,i).Trim(); bool on=line.Substring(i+1).Trim()=="1";
        // The update option does not count as a known entry, so a file holding only that line is
        // refused.
        if(key==UpdateKey) p.UpdateExisting=on;
        else if(Catalogue.Any(t=>t.Name==key)) { known++; if(on) p.Selected.Add(key); else p.Selected.Remove(key); }
      }
      if(known==0) throw new InvalidDataException("Profil abgelehnt: "+file+" enthält kein Werkzeug des Katalogs.");
      return p;
    }

    public static void Write(ToolProfile p,string file) {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
      // Every catalogue tool is written as 1 or 0, and selected names outside the catalogue are
      // dropped.
      File.WriteAllLines(file,new[]{"[Optionen]",UpdateKey+"="+(p.UpdateExisting?1:0),"[Werkzeuge]"}.Concat(Catalogue.Select(t=>t.Name+"="+(p.Selected.Contains(t.Name)?1:0))));
    }

    /// <summary>The dialog behind "Werkzeuge auswählen …"; true when the user saved the selection.</summary>
    public static bool Choose(IWin32Window owner) {
      ToolProfile start; try { start=Load(); } catch(Exception ex) { MessageBox.Show(Core.Error(ex),"Werkzeuge auswählen"); start=Defaults(); }
      using(Form dialog=new Form{Text="Werkzeuge auswählen",Size=new Size(520,620),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false}) {
        var list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true}; var update=new CheckBox{Text="Auch vorhandene aktualisieren",AutoSize=true};
        // Rebuilds the list from a profile. It is used at the start and for Laden, which shows a
        // file without saving it.
        Action<ToolProfile> show=delegate(ToolProfile p){list.Items.Clear();foreach(var t in Catalogue)list.Items.Add(t.Name,p.Selected.Contains(t.Name));update.Checked=p.UpdateExisting;};
        Func<ToolProfile> current=delegate{var p=new ToolProfile{UpdateExisting=update.Checked};foreach(object item in list.CheckedItems)p.Selected.Add((string)item);return p;};
        show(start);
        Button export=new Button{Text="Exportieren …",AutoSize=true},load=new Button{Text="Laden …",AutoSize=true},save=new Button{Text="Speichern",AutoSize=true,DialogResult=DialogResult.OK},cancel=new Button{Text="Abbrechen",AutoSize=true,DialogResult=DialogResult.Cancel};
        export.Click+=delegate{using(var d=new SaveFileDialog{Filter="INI-Profil|*.ini",FileName="tool-selection.ini"})if(d.ShowDialog(dialog)==DialogResult.OK)try{Write(current(),d.FileName);}catch(Exception ex){MessageBox.Show(Core.Error(ex),"Export");}};
        load.Click+=delegate{using(var d=new OpenFileDialog{Filter="INI-Profil|*.ini|Alle Dateien|*.*"})if(d.ShowDialog(dialog)==DialogResult.OK)try{show(Read(d.FileName));}catch(Exception ex){MessageBox.Show(Core.Error(ex),"Laden");}};
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true};buttons.Controls.AddRange(new Control[]{update,export,load,save,cancel});
        // The filling list is added before the bottom button row, so it is docked after the row
        // and takes only the space the row leaves.
        dialog.Controls.Add(list);dialog.Controls.Add(buttons);dialog.AcceptButton=save;dialog.CancelButton=cancel;
        // Cancelling or closing the window writes nothing; only Speichern stores the checked state
        // as the user's profile.
        if(dialog.ShowDialog(owner)!=DialogResult.OK) return false;
        Write(current(),ProfilePath); return true;
      }
    }

    /// <summary>
    /// Installed programs as {name, version}, read directly from the machine's 64- and 32-bit
    /// uninstall lists, the user's own list and the user's Store packages; a source that cannot be
    /// read is added to failed.
    /// </summary>
    public static List<string[]> Inventory(List<string> failed) {
      var found=new List<string[]>(); string[] names={"64-Bit-Installationsliste","32-Bit-Installationsliste","Installationsliste des Benutzers","Store-Pakete des Benutzers"};
      // Both registry views of the machine are opened explicitly, so a 32- or 64-bit process reads
      // both lists; names[i] labels sources[i].
      Func<RegistryKey>[] sources={()=>RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(Uninstall),()=>RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry32).OpenSubKey(Uninstall),
        ()=>Registry.CurrentUser.OpenSubKey(Uninstall),()=>Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages")};
      // Each source has its own try, so a source that cannot be read is noted and the others are
      // still read.
      for(int i=0;i<sources.Length;i++) try {
        using(var key=sources[i]()) if(key!=null) foreach(string sub in key.GetSubKeyNames()) using(var entry=key.OpenSubKey(sub)) {
          // Store packages are named Name_Version_Architecture__Publisher.
          if(i==3) found.Add(sub.Split('_').Concat(new[]{""}).Take(2).ToArray());
          else if(entry!=null && entry.GetValue("DisplayName") is string) found.Add(new[]{(string)entry.GetValue("DisplayName"),Convert.ToString(entry.GetValue("DisplayVersion"))});
        }
      } catch(Exception ex) { failed.Add(names[i]+": "+ex.Message); }
      // Entries are not merged, so a program listed in several sources appears several times and
      // Find returns the first one in source order.
      return found;
    }

    public static string[] Find(Tool tool) { return Find(tool,Inventory(new List<string>())); }
    /// <summary>
    /// Matching is a case-insensitive prefix on the name, and the first matching entry wins; null
    /// means not found. 7-Zip thus matches 7-Zip 24.09 (x64).
    /// </summary>
    public static string[] Find(Tool tool,List<string[]> inventory) { return inventory.FirstOrDefault(e=>tool.Find.Split('|').Any(f=>e[0].StartsWith(f,StringComparison.OrdinalIgnoreCase))); }

    /// <summary>The report of --inventory-tools: every tool, its selection and what was found; nothing is changed.</summary>
    public static string InventoryText() {
      var failed=new List<string>(); var found=Inventory(failed); var p=Load();
      var text=new StringBuilder("["+Core.Stamp+"] Werkzeuginventur, Auswahl aus "+ProfilePath+(File.Exists(ProfilePath)?"":" (noch nicht gespeichert: Vorauswahl)")+"\r\n");
      foreach(var t in Catalogue) { var e=Find(t,found); text.AppendLine((p.Selected.Contains(t.Name)?"[x] ":"[ ] ")+t.Name+": "+(e==null?"nicht gefunden":"gefunden: "+e[0]+" "+e[1])); }
      text.AppendLine("Auch vorhandene aktualisieren: "+(p.UpdateExisting?"ja":"nein"));
      // Listed so that a nicht gefunden above can be read as possibly caused by an unreadable
      // source.
      if(failed.Count>0) text.AppendLine("Unvollständige Erkennung: "+string.Join("; ",failed));
      return text.ToString();
    }
  }
}
