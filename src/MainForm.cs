/*
 * Builds the Windows Forms window that runs laptop measurements, saves and compares reports, and
 * manages the helper-tool installation. The constructor lays out the inputs and buttons, then
 * InitializeBootstrap adds the tool buttons, an extra menu entry and more handlers, and on Shown
 * it runs Startup, which checks for updates and may start a tool run. Two busy markers are shared
 * across the form: a non-null stop means a test is running, and installing means a tool run is
 * active. updateBlocked, set by Startup, disables both tests and tools. Start, RunTools and the
 * select handler check these markers so only one operation runs at a time, and both FormClosing
 * handlers cancel the work instead of closing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LaptopSammlerTest {
 class MainForm : Form {
  /// <summary>
  /// Shown both by the help menu entry and as the log's initial content.
  /// </summary>
  public const string HelpText="Laptop-Sammler-Test 1.2.1\r\n\r\nWerkzeuge auswählen: 20 Programme stehen zur Wahl. Deine neun Ergänzungen\r\nsind neben den bisherigen sieben Werkzeugen vorausgewählt. 7-Zip, Everything,\r\nVLC und PowerToys sind zusätzliche, anfangs abgewählte Vorschläge.\r\nDie Auswahl wird im Setup und im Programm gespeichert: tool-selection.ini.\r\nÜber \"Werkzeuge auswählen\" kannst du ändern, exportieren und wieder laden.\r\nBeim Start werden nur gewählte Programme aus Originalquellen nachgeladen.\r\nDie Option \"Auch vorhandene aktualisieren\" kann ausgeschaltet werden.\r\nDann werden bereits erkannte Programme übersprungen. Keine Downgrades.\r\nWindows kann Administratorrechte anfordern. Es werden keine Lizenzen gekauft.\r\nTotal Commander: 30 Tage Test oder eigene Lizenz. TreeSize Free, EditPad Lite\r\nund IrfanView: kostenlose private Nutzung gemäß Herstellerbedingungen.\r\nKonten, Cloud-Ordner, Standardbrowser und Fernzugriffsfreigaben selbst einrichten.\r\nLaufendes ChatGPT/Codex wird nicht zum Update zwangsweise geschlossen.\r\n\r\n1. Internen Datenordner für die späteren Sammeldaten wählen.\r\n2. Kurztest unter gleichen Bedingungen auf allen Laptops ausführen.\r\n3. Sammel-Apps selbst starten und \"Sammler beobachten\" mindestens 30 Minuten.\r\n4. Mittlere Watt separat an der Steckdose messen: Display aus, kein Schlaf,\r\n   Akku lädt nicht. kWh * 1000 / Messstunden ergibt mittlere Leistung in Watt.\r\n5. Watt und Akku-Zustand vor dem Berichtslauf eintragen; 0 heißt unbekannt.\r\n6. LaptopTest-*.json aller Geräte in einen Ordner kopieren und vergleichen.\r\n   HTML-Bericht mit CSV- und JSON-Export. Fünf Jahre, 365 Tage/Jahr,\r\n   24 Stunden/Tag, 0,40 EUR/kWh. Strom wird nicht softwareseitig gemessen.\r\n\r\nOptional: 128 MiB Schreibtest mit Zeitlimit, nur eigene Testdatei wird gelöscht.\r\nTests bestätigen weder Windows-11- noch vollständige Sammler-Kompatibilität.\r\nAllSky Global benötigt eigene Pfad-/Mindestplatz-Anpassung.\r\n\r\nStandarddaten: %LOCALAPPDATA%\\ZensatraSoftware\\LaptopSammlerTest\r\nAuswahl, Berichte, Status und nachgeladene Installer bleiben lokal.\r\nBerichte und Sammeldaten werden nicht hochgeladen. Täglicher Versionsabruf\r\nmit pseudonymer v2-Installationskennung und Registry-Spiegel. Eine erkannte\r\nneuere Version muss binnen 90 Tagen installiert werden; Netzfehler allein\r\nstarten keine Frist. Deinstallation entfernt keine anderen Werkzeuge/Profile.\r\n\r\nCLI: --help / -h; --test; --observe; --compare; --tools-only; --inventory-tools;\r\n--choose-tools; --import-tool-profile DATEI; --export-tool-profile DATEI;\r\n--data PFAD; --out PFAD; --seconds 120; --watts 12.5; --name Laptop1;\r\n--battery ZUSTAND; --disk; --state-root PFAD; --no-tools; --offline.\r\nProfilbefehle arbeiten lokal, installieren nichts und prüfen keine Updates.\r\n--inventory-tools erfasst alle Werkzeuge und ihren Auswahlstatus ohne Änderung.\r\nDirekte lokale Prüfung aller 32-/64-Bit-Installationslisten und Store-Pakete\r\ndieses Windows-Benutzers; kein PowerShell-Start für die Inventur.\r\nSoftware ohne Registrierung (portable Programme) wird nicht automatisch gefunden.\r\nQuellenfehler werden als unvollständige Erkennung gemeldet.\r\n--no-tools überspringt Werkzeuge; --offline verhindert automatische Netzabrufe.\r\nOhne Messmodus startet die GUI, auch mit --no-tools oder --offline.\r\nWebseite: https://www.jostjahn.de/zensatra-software/LaptopSammlerTest/\r\nChat: Kleinstrechner-Vergleich";
  readonly TextBox name=new TextBox(),path=new TextBox(),output=new TextBox(),log=new TextBox();
  readonly NumericUpDown duration=new NumericUpDown(),watts=new NumericUpDown();
  readonly ComboBox battery=new ComboBox();
  readonly Label status=new Label();
  readonly Button quick=new Button(),observe=new Button(),cancel=new Button(),compare=new Button();
  readonly CheckBox disk=new CheckBox{Text="Schreibtest zusätzlich (128 MiB)",AutoSize=true};
  readonly ToolTip tips=new ToolTip();
  /// <summary>
  /// Non-null only while a test runs: Start creates it and disposes and nulls it in its finally
  /// block, and other handlers use the null check as the "test running" signal.
  /// </summary>
  CancellationTokenSource stop;
  readonly Button tools=new Button{Text="Tools prüfen / aktualisieren",AutoSize=true};
  readonly Button selectTools=new Button{Text="Werkzeuge auswählen …",AutoSize=true};
  /// <summary>
  /// installing is true only inside RunTools. updateBlocked is assigned only in Startup, from the
  /// update notice or on a startup failure, and every enable path ANDs it in.
  /// </summary>
  bool installing,updateBlocked;
  public MainForm(){Text="Laptop-Sammler-Test 1.2.1";Size=new Size(960,800);MinimumSize=new Size(740,600);AutoScaleMode=AutoScaleMode.Dpi;
   MenuStrip m=new MenuStrip();ToolStripMenuItem h=new ToolStripMenuItem("Hilfe");
   h.DropDownItems.Add("Anleitung",null,delegate{MessageBox.Show(HelpText,"["+Core.Stamp+"] Hilfe");});
   h.DropDownItems.Add("Webseite und Downloads",null,delegate{System.Diagnostics.Process.Start("https://www.jostjahn.de/zensatra-software/LaptopSammlerTest/");});
   h.DropDownItems.Add("Info",null,delegate{MessageBox.Show("Laptop-Sammler-Test 1.2.1\nLaptopSammlerTest@jostjahn.de\nhttps://www.jostjahn.de/zensatra-software/LaptopSammlerTest/\nChat: Kleinstrechner-Vergleich","["+Core.Stamp+"] Info");});
   m.Items.Add(h);Controls.Add(m);MainMenuStrip=m;
   TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(12),ColumnCount=3,RowCount=10,AutoScroll=true};
   layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,180));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));
   // Puts the caption in column 0 and the control, filling its cell, in column 1, leaving column 2
   // free for the folder buttons.
   Action<int,string,Control> row=delegate(int i,string title,Control c){layout.Controls.Add(new Label{Text=title,AutoSize=true,Padding=new Padding(0,7,0,0)},0,i);c.Dock=DockStyle.Fill;layout.Controls.Add(c,1,i);};
   name.Text=Environment.MachineName;path.Text=Core.Home;output.Text=AppRuntime.Reports;
   row(0,"Laptop-Bezeichnung",name);row(1,"Datenordner zum Testen",path);row(2,"Berichtsordner",output);
   // which 1 and 2 are both the layout row and the selector for path or output. Each iteration
   // captures its own which, so each button edits its own row's text box.
   foreach(int which in new[]{1,2}){
    Button b=new Button{Text="Auswählen",Dock=DockStyle.Fill};
    b.Click+=delegate{using(FolderBrowserDialog d=new FolderBrowserDialog()){d.Description=which==1?"Internen Datenordner für den Schreibtest wählen":"Berichte aller Laptops hier sammeln";if(d.ShowDialog()==DialogResult.OK){(which==1?path:output).Text=d.SelectedPath;}}};
    layout.Controls.Add(b,2,which);tips.SetToolTip(b,"Ordner auswählen. Für den Leistungstest den späteren internen Datenordner wählen.");}
   // Observation runs from 10 s up to 86400 s (one day), default 120. Watts allow 0 to 2000 with
   // two decimals, and the row label says 0 means not measured.
   duration.Minimum=10;duration.Maximum=86400;duration.Value=120;watts.DecimalPlaces=2;watts.Maximum=2000;
   // DropDownList blocks free text, so battery.Text, passed later as the measurement state, is
   // always one of these four entries.
   battery.DropDownStyle=ComboBoxStyle.DropDownList;battery.Items.AddRange(new object[]{"Nicht dokumentiert","Akku eingebaut, lädt nicht","Ohne Akku","Akku lädt – nicht vergleichbar"});battery.SelectedIndex=0;
   row(3,"Beobachtung (Sekunden)",duration);row(4,"Gemessene Watt (0=offen)",watts);row(5,"Strom-Messzustand",battery);
   FlowLayoutPanel actions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true};
   quick.Text="Kurztest";observe.Text="Sammler beobachten";cancel.Text="Abbrechen";compare.Text="Berichte vergleichen";cancel.Enabled=false;
   foreach(Button b in new[]{quick,observe,cancel,compare}){b.AutoSize=true;actions.Controls.Add(b);}actions.Controls.Add(disk);
   layout.Controls.Add(actions,0,6);layout.SetColumnSpan(actions,3);
   tips.SetToolTip(quick,"4 Sekunden ein CPU-Thread, 4 Sekunden alle Threads, optional Schreibtest, danach Beobachtung. Kurzzeitig hohe CPU-Last.");
   tips.SetToolTip(disk,"Nur beim Kurztest: neue 128-MiB-Datei, explizites Durchschreiben, 20 Sekunden Zeitlimit. Danach wird nur die eigene Datei gelöscht.");
   tips.SetToolTip(observe,"Beobachtet CPU und freien RAM. Sammel-Apps vorher selbst starten. Kein künstlicher CPU-/Schreibtest.");
   tips.SetToolTip(cancel,"Laufenden Test abbrechen. Die eigene Testdatei wird aufgeräumt.");
   tips.SetToolTip(compare,"Alle LaptopTest-*.json im Berichtsordner zu HTML, CSV und JSON zusammenführen.");
   status.AutoSize=true;status.Text="["+Core.Stamp+"] Bereit. Hilfe erklärt den fairen Vergleich.";layout.Controls.Add(status,0,7);layout.SetColumnSpan(status,3);
   log.Multiline=true;log.ReadOnly=true;log.ScrollBars=ScrollBars.Both;log.WordWrap=false;log.Dock=DockStyle.Fill;log.Font=new Font(FontFamily.GenericMonospace,10);
   log.Text=HelpText;
   layout.Controls.Add(log,0,8);layout.SetColumnSpan(log,3);
   // Row 0 and the seven rows from the loop (1–7) auto-size, while row 8, the log, takes all
   // remaining height.
   layout.RowStyles.Add(new RowStyle());
   for(int i=1;i<8;i++)layout.RowStyles.Add(new RowStyle());
   layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   // The menu is undocked and brought to the front so it floats over the fill-docked layout. The
   // 32-pixel top padding on the next line keeps the first row from sitting under it.
   Controls.Add(layout);layout.BringToFront();m.Dock=DockStyle.None;m.Location=Point.Empty;m.Width=ClientSize.Width;m.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;m.BringToFront();
   layout.Padding=new Padding(12,32,12,12);
   quick.Click+=async delegate{await Start(true);};
   observe.Click+=async delegate{await Start(false);};
   // Only handles a running test. InitializeBootstrap adds a second handler on this button for
   // tool runs.
   cancel.Click+=delegate{if(stop!=null)stop.Cancel();};
   // Core.Compare returns a path that is opened with the shell. Any failure, including in the
   // open, is shown as a message box.
   compare.Click+=delegate{try{System.Diagnostics.Process.Start(Core.Compare(output.Text));}catch(Exception ex){MessageBox.Show(Core.Error(ex));}};
   // Closing during a test only cancels it and keeps the window open. The user closes again after
   // Start's finally has cleared stop.
   FormClosing+=delegate(object s,FormClosingEventArgs e){if(stop!=null){stop.Cancel();e.Cancel=true;status.Text="["+Core.Stamp+"] Test wird beendet; danach Fenster schließen.";}};
   InitializeBootstrap();
  }
  /// <summary>
  /// Runs one measurement on a worker thread. On success it saves and shows the report. Any
  /// exception after cancellation counts as an abort with nothing saved. The finally block
  /// re-enables the buttons unless an update blocks them, and keeps the tool button off in offline
  /// mode.
  /// </summary>
  async Task Start(bool benchmark){
   if(stop!=null||installing||updateBlocked)return;
   // All control values are read here on the UI thread because the worker may not touch controls.
   string label=name.Text,folder=path.Text,state=battery.Text;int sec=(int)duration.Value;double w=(double)watts.Value;bool writeTest=disk.Checked;
   stop=new CancellationTokenSource();quick.Enabled=observe.Enabled=compare.Enabled=tools.Enabled=false;cancel.Enabled=true;
   // The report folder is copied to o before awaiting, so edits during the run do not change where
   // the report is saved. Progress text reaches the status label through BeginInvoke and is
   // dropped once the form is disposed.
   try{string o=output.Text;Dictionary<string,object>r=await Task.Run(delegate{return Core.Run(label,folder,benchmark,sec,w,state,delegate(string t){if(!IsDisposed)BeginInvoke(new Action(delegate{status.Text="["+Core.Stamp+"] "+t;}));},stop.Token,writeTest);});
    // The log shows Vergleich.csv from the report folder, the saved report path and the result's
    // "Hinweise" entries. That value must be a List<string>, otherwise the cast throws into the
    // catch block.
    string p=Core.Save(r,o);log.Text=File.ReadAllText(Path.Combine(o,"Vergleich.csv"),Encoding.UTF8)+"\r\n\r\nBericht: "+p+"\r\n\r\n"+string.Join("\r\n",(List<string>)r["Hinweise"]);status.Text="["+Core.Stamp+"] Fertig. Berichte vergleichen öffnet die Übersicht.";
   }catch(Exception ex){if(stop.IsCancellationRequested)status.Text="["+Core.Stamp+"] Abgebrochen; kein unvollständiger Bericht gespeichert.";else{log.Text=Core.Error(ex);MessageBox.Show(log.Text,"Laptop-Sammler-Test");}}finally{stop.Dispose();stop=null;quick.Enabled=observe.Enabled=compare.Enabled=!updateBlocked;tools.Enabled=!updateBlocked&&!AppRuntime.OfflineMode;cancel.Enabled=false;}
  }
  void InitializeBootstrap(){
   // The tool buttons join the constructor's action row only if quick still sits in a
   // FlowLayoutPanel.
   FlowLayoutPanel actions=quick.Parent as FlowLayoutPanel;
   if(actions!=null){actions.Controls.Add(selectTools);actions.Controls.Add(tools);}
   tips.SetToolTip(tools,"Nur die gespeicherte Werkzeugauswahl prüfen. Fehlende Programme nachladen; vorhandene nur bei aktivierter Update-Option aktualisieren.");
   // If the icon cannot be read from the executable, the default form icon stays.
   try{Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);}catch{}
   tools.Click+=async delegate{await RunTools();};
   tips.SetToolTip(selectTools,"Werkzeuge auswählen, dauerhaft speichern und als INI-Profil auf andere Rechner übertragen.");
   // The selection dialog opens only while no tool run or test is active.
   selectTools.Click+=delegate{if(!installing&&stop==null)ToolSelection.Choose(this);};
   // Adds the program-info entry to each submenu that has an "Info" item. The break ends that
   // submenu's enumeration right after its item collection is changed.
   foreach(ToolStripItem top in MainMenuStrip.Items){
    ToolStripMenuItem submenu=top as ToolStripMenuItem;
    if(submenu==null)continue;
    foreach(ToolStripItem item in submenu.DropDownItems){
     if(item.Text=="Info"){submenu.DropDownItems.Add("Programminfo und Kontakt",null,delegate{ShowProgramInfo();});break;}
    }
   }
   // Startup waits until the window is visible, so dialogs have an owner and progress is seen.
   Shown+=async delegate{
    await Startup();
   };
   // For tool runs, cancellation is only requested, so the installer that is already running
   // finishes first.
   cancel.Click+=delegate{if(installing){AppRuntime.RequestToolCancel();status.Text="["+Core.Stamp+"] Werkzeugprüfung endet nach dem aktuellen Installer.";}};
   // Closing during a tool run requests cancellation and keeps the window open until RunTools
   // resets installing.
   FormClosing+=delegate(object s,FormClosingEventArgs e){
    if(installing){AppRuntime.RequestToolCancel();e.Cancel=true;status.Text="["+Core.Stamp+"] Laufendes Setup wird nicht gewaltsam beendet. Danach Fenster schließen.";}
   };
  }
  /// <summary>
  /// Modal dialog owned by the main form with version, stamp and links. The using block disposes it
  /// after it closes.
  /// </summary>
  void ShowProgramInfo(){
   using(Form dialog=new Form()){
    dialog.Text="Laptop-Sammler-Test 1.2.1";dialog.Size=new Size(620,220);dialog.StartPosition=FormStartPosition.CenterParent;dialog.MinimizeBox=false;dialog.MaximizeBox=false;
    FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),FlowDirection=FlowDirection.TopDown,WrapContents=false};
    panel.Controls.Add(new Label{AutoSize=true,Text="Laptop-Sammler-Test 1.2.1 · "+Core.Stamp});
    LinkLabel address=new LinkLabel{AutoSize=true,Text="LaptopSammlerTest@jostjahn.de"};address.LinkClicked+=delegate{System.Diagnostics.Process.Start("mailto:LaptopSammlerTest@jostjahn.de");};panel.Controls.Add(address);
    LinkLabel site=new LinkLabel{AutoSize=true,Text="https://www.jostjahn.de/zensatra-software/LaptopSammlerTest/"};site.LinkClicked+=delegate{System.Diagnostics.Process.Start("https://www.jostjahn.de/zensatra-software/LaptopSammlerTest/");};panel.Controls.Add(site);
    panel.Controls.Add(new Label{AutoSize=true,Text="Entwickelt mit Codex · Anbieter: Alnelix Rentalix"});
    dialog.Controls.Add(panel);dialog.ShowDialog(this);
   }
  }
  /// <summary>
  /// enabled=true still leaves everything off while updateBlocked is set, and the tool button also
  /// stays off offline. The cancel button is handled by the callers.
  /// </summary>
  void EnableTests(bool enabled){
   quick.Enabled=observe.Enabled=compare.Enabled=enabled&&!updateBlocked;
   selectTools.Enabled=enabled&&!updateBlocked;
   tools.Enabled=enabled&&!updateBlocked&&!AppRuntime.OfflineMode;
  }
  /// <summary>
  /// Any exception here sets updateBlocked, so the finally block's EnableTests(true) leaves tests
  /// and tools disabled for the rest of the session.
  /// </summary>
  async Task Startup(){
   EnableTests(false);
   try{
     // The update check runs off the UI thread and receives the offline flag.
     UpdateNotice notice=await Task.Run(delegate{return AppRuntime.CheckUpdate(AppRuntime.OfflineMode);});
     updateBlocked=notice.Blocked;
     // An empty message means there is nothing to report.
     if(notice.Message!=""){log.AppendText("\r\n["+Core.Stamp+"] "+notice.Message+"\r\n");status.Text="["+Core.Stamp+"] "+notice.Message;}
     if(!AppRuntime.SkipTools&&!AppRuntime.OfflineMode&&!updateBlocked){
      // With a saved profile, tools run directly. Without one, they run only if the selection
      // dialog returns true.
      if(File.Exists(ToolSelection.ProfilePath)||ToolSelection.Choose(this))await RunTools();
     }
    }catch(Exception ex){updateBlocked=true;log.AppendText("\r\n"+Core.Error(ex));status.Text="["+Core.Stamp+"] Startprüfung nicht erfolgreich; siehe Hinweis.";
    }finally{EnableTests(true);}
  }
  /// <summary>
  /// Returns at once if a test, another tool run or an update block is active. It holds installing
  /// during the run and leaves cancel enabled so the bootstrap cancel handler can act.
  /// </summary>
  async Task RunTools(){
   if(installing||stop!=null||updateBlocked)return;
   installing=true;EnableTests(false);cancel.Enabled=true;status.Text="["+Core.Stamp+"] Werkzeuge werden automatisch geprüft. Downloads erfolgen aus den Originalquellen.";
   // Each progress callback replaces the whole log, and the status shows its first line: "A\r\nB"
   // sets the status to "A".
   try{int code=await Task.Run(delegate{return AppRuntime.RunTools(false,delegate(string text){BeginInvoke(new Action(delegate{log.Text=text;status.Text=text.Split(new string[]{"\r\n"},StringSplitOptions.None)[0];}));});});
    // Exit code 0 means a clean run. Any other code still unlocks the tests, but points to the
    // notes in the list.
    status.Text="["+Core.Stamp+"] "+(code==0?"Werkzeugprüfung abgeschlossen. Jetzt können die Leistungstests beginnen.":"Werkzeugprüfung mit offenen Hinweisen; siehe Ergebnisliste. Leistungstests sind verfügbar.");
   }catch(Exception ex){log.Text=Core.Error(ex);status.Text="["+Core.Stamp+"] Werkzeugprüfung nicht erfolgreich; siehe Hinweis.";}
   finally{installing=false;EnableTests(true);cancel.Enabled=false;}
  }
 }
}
