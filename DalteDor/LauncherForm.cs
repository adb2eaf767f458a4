/*
 * Runs the launcher window. It checks and updates the client on a background worker, shows the
 * progress, and enables Play only after a check succeeds. Shown starts the first check and a
 * two-second UI timer. Each check runs BeginCheck, then the worker's DoWork; progress goes through
 * ShowProgress, and the result goes to Finished, which closes the form, reports a failure, or
 * marks the client ready and may start the game. The timer polls server status, tracks whether the
 * game is running and rechecks after five idle minutes. The event handlers coordinate through the
 * ready, launchAfterCheck, repairRequested, waitingForGame and closeRequested flags.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.ComponentModel;
using System.Windows.Forms;

namespace DalteDor {
sealed class LauncherForm : Form {
    /// <summary>
    /// Declared for the dark title bar request in OnHandleCreated only.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h,int attribute,ref int value,int size);

    readonly string root, server;
    readonly Color gold = Color.FromArgb(221,194,137), muted = Color.FromArgb(155,175,187);
    readonly Font normalHeading = new Font("Georgia",20,FontStyle.Bold), readyHeading = new Font("Georgia",25,FontStyle.Bold);
    readonly Label status = new Label(), detail = new Label(), version = new Label(), connection = new Label(), checkedAt = new Label(), updateConnection = new Label();
    readonly ThemeButton play = new ThemeButton(), retry = new ThemeButton(), portal = new ThemeButton(), settings = new ThemeButton();
    readonly GoldProgress bar = new GoldProgress();
    /// <summary>
    /// worker runs recovery, self-update and the update run; realmWorker only fetches server
    /// status. Both are started from the UI thread, so their completed handlers run on the UI
    /// thread.
    /// </summary>
    readonly BackgroundWorker worker = new BackgroundWorker(), realmWorker = new BackgroundWorker();
    /// <summary>
    /// Resolves to the Windows Forms timer because no other Timer namespace is imported, so Tick
    /// runs on the UI thread and can touch controls directly.
    /// </summary>
    readonly Timer timer = new Timer();
    readonly Image landscape = LoadImage("Evverio.Landscape"), logo = LoadImage("Evverio.Logo");
    /// <summary>
    /// Assigned on the worker thread in DoWork and read by Finished only after a successful run.
    /// </summary>
    UpdateEngine engine;
    bool ready, launchAfterCheck, closeRequested, waitingForGame, repairRequested;
    /// <summary>
    /// MinValue makes the first elapsed-time comparison pass at once, so the first realm check and
    /// first recheck are not delayed.
    /// </summary>
    DateTime lastCheck = DateTime.MinValue, lastRealmCheck = DateTime.MinValue;

    /// <summary>
    /// Lays out every control at fixed coordinates in an 1100×680 design space. In preview mode the
    /// ready state is set directly, and neither the worker nor the timer is started.
    /// </summary>
    public LauncherForm(string installRoot,string updateServer,bool preview){
        SuspendLayout();
        root=installRoot; server=updateServer; Text="DalteDor"; ClientSize=new Size(1100,680); FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; BackColor=Color.FromArgb(9,18,26); ForeColor=Color.FromArgb(237,231,218); Font=new Font("Segoe UI",10); DoubleBuffered=true; Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        LabelAt("EVVERIO",new Rectangle(184,35,570,80),new Font("Georgia",48),gold);
        LabelAt("Deine Welt. Dein Abenteuer.",new Rectangle(188,119,670,37),new Font("Georgia",16),Color.FromArgb(216,213,202));
        LabelAt("↓   C L I E N T   U P D A T E S",new Rectangle(53,241,585,30),new Font("Georgia",14),gold);
        AddLabel(status,new Rectangle(146,302,507,74),normalHeading,ForeColor,"Client wird geprüft"); status.AutoEllipsis=true;
        AddLabel(detail,new Rectangle(146,384,501,70),new Font("Segoe UI",11),muted,"Spielen wird freigeschaltet, sobald dein Client aktuell ist."); detail.AutoEllipsis=true;
        bar.Bounds=new Rectangle(53,471,597,27); Controls.Add(bar); bar.Style=ProgressBarStyle.Marquee;
        AddLabel(version,new Rectangle(55,509,585,24),new Font("Segoe UI",9),muted,"Automatische Updates · geprüfte Client-Dateien");
        AddLabel(checkedAt,new Rectangle(55,541,585,24),new Font("Segoe UI",9),muted,"Letzte Prüfung: noch ausstehend");
        LabelAt("◇   V E R B I N D U N G",new Rectangle(724,241,315,30),new Font("Georgia",12),gold);
        AddLabel(connection,new Rectangle(724,295,315,26),new Font("Segoe UI",11,FontStyle.Bold),muted,"Spielserver wird geprüft");
        LabelAt("Spielwelt         Evverio",new Rectangle(724,332,315,24),new Font("Segoe UI",10),ForeColor);
        AddLabel(updateConnection,new Rectangle(724,365,320,24),new Font("Segoe UI",9),muted,"Update-Server wird geprüft");
        LabelAt("✧   EINE EIGENE WELT",new Rectangle(724,432,315,30),new Font("Georgia",12),gold);
        LabelAt("Living AI & eigene Anpassungen",new Rectangle(724,481,320,23),new Font("Segoe UI",10),ForeColor);
        LabelAt("Sonnenstand & Dämmerung",new Rectangle(724,507,315,22),new Font("Segoe UI",10),ForeColor);
        LabelAt("in Echtzeit synchronisiert",new Rectangle(724,529,315,20),new Font("Segoe UI",9),muted);
        LabelAt("Synchronisiertes Wetter & Nächte",new Rectangle(724,552,320,22),new Font("Segoe UI",10),ForeColor);
        // Retry checks again without launching, even if a launch was pending from an earlier Play
        // click.
        StyleButton(retry,"↻   Erneut prüfen",new Rectangle(32,593,196,47),false); retry.Enabled=false; retry.Click += delegate { launchAfterCheck=false; BeginCheck(); };
        StyleButton(settings,"⚙   Einstellungen",new Rectangle(240,593,196,47),false); settings.Click += delegate { Settings(); };
        StyleButton(portal,"↗   Portal öffnen",new Rectangle(448,593,220,47),false); portal.Click += delegate { Open(new Uri(new Uri(server),"/").ToString()); };
        // Play always runs a fresh check first; the game is started in Finished only if that check
        // succeeds.
        StyleButton(play,"Spielen  ▶",new Rectangle(700,587,372,59),true); play.Enabled=false; play.Click += delegate { launchAfterCheck=true; BeginCheck(); };
        LabelAt("DalteDor  ·  Deine Welt. Dein Abenteuer.",new Rectangle(32,654,750,20),new Font("Segoe UI",8),Color.FromArgb(123,140,149));

        worker.WorkerReportsProgress=true; worker.WorkerSupportsCancellation=true;
        worker.DoWork += delegate(object sender,DoWorkEventArgs e){
            // Progress is marshalled to ProgressChanged on the UI thread; the percentage argument
            // is unused and the ProgressInfo travels as UserState.
            Action<ProgressInfo> report=delegate(ProgressInfo p){ worker.ReportProgress(0,p); };
            Func<bool> cancel=delegate { return worker.CancellationPending; };

            // Recovery runs with the unresolved server address and a null last argument, before
            // any self-update is attempted.
            new UpdateEngine(root,server,report,cancel,null).Recover();
            // A true result makes Finished close the launcher without running the update engine.
            if(SelfUpdate.CheckAndLaunch(root,server,report,cancel,new string[0])){ e.Result=true; return; }
            // The engine gets the server resolved by SelfUpdate, with the configured address
            // passed separately as the last argument.
            engine=new UpdateEngine(root,SelfUpdate.GetResolvedServer(root,server),report,cancel,server);
            // repairRequested is read on the worker thread; BeginCheck and the repair button set
            // it before RunWorkerAsync.
            engine.Run(false,repairRequested);
            // Marking the run cancelled makes Finished treat it as a failure and keep Play locked.
            if(worker.CancellationPending) e.Cancel=true;
        };
        worker.ProgressChanged += delegate(object sender,ProgressChangedEventArgs e){ ShowProgress((ProgressInfo)e.UserState); };
        worker.RunWorkerCompleted += Finished;
        // Closing during a run is deferred: the close is cancelled, cancellation is requested, and
        // Finished closes the form once the worker stops.
        FormClosing += delegate(object sender,FormClosingEventArgs e){
            if(worker.IsBusy){
                e.Cancel=true; closeRequested=true; worker.CancelAsync();
                status.Text="Launcher wird beendet"; detail.Text="Ein laufender Installationsschritt wird sicher abgeschlossen.";
                play.Enabled=retry.Enabled=false;
            }
        };
        // Exceptions from Fetch reach the completed handler as e.Error instead of crashing the
        // app.
        realmWorker.DoWork += delegate(object sender,DoWorkEventArgs e){ e.Result=RealmStatus.Fetch(server); };
        realmWorker.RunWorkerCompleted += delegate(object sender,RunWorkerCompletedEventArgs e){
            // The fetch can finish after the window is gone, so labels are not touched then.
            if(IsDisposed||Disposing) return;
            // A failed fetch counts as an unknown status; the label is green only when the server
            // is online and not in maintenance.
            var realm=e.Error==null?(RealmStatus)e.Result:null;
            connection.Text=realm==null?"Spielserver-Status unbekannt":realm.Maintenance?"●  Spielserver in Wartung":realm.Online.Value?"●  Spielserver online":"●  Spielserver offline";
            connection.ForeColor=realm==null||realm.Maintenance||!realm.Online.Value?muted:Color.FromArgb(152,231,157);
        };
        // Realm status is polled before the busy check so it keeps refreshing while an update
        // runs.
        timer.Interval=2000; timer.Tick += delegate {
            CheckRealm();
            if(worker.IsBusy) return;
            // While the game runs, Play stays disabled; waitingForGame is left set so the first
            // tick after the game exits rechecks.
            if(UpdateEngine.GameRunning()){
                play.Enabled=false;
                if(ready){ status.Text="Client läuft"; detail.Text="Updates werden geprüft, sobald du das Spiel geschlossen hast."; }
                return;
            }
            // waitingForGame is set only by a failed check that happened while the game was
            // running.
            if(waitingForGame){ waitingForGame=false; BeginCheck(); return; }
            if(ready) play.Enabled=true;
            // Example: a last check at 12:00 UTC and a tick at 12:05:02 exceed five minutes, so a
            // silent recheck starts without launching.
            if(ready && DateTime.UtcNow-lastCheck>TimeSpan.FromMinutes(5)){ launchAfterCheck=false; BeginCheck(); }
        };
        if(preview){
            ready=true; ShowProgress(new ProgressInfo("Client ist aktuell","Dein Spiel ist auf dem neuesten Stand.\nDeine Reise nach Evverio kann beginnen.",100));
            version.Text="Designvorschau · Sonnenkalender & Live-Wetter";
            connection.Text="Designvorschau";
            play.Enabled=retry.Enabled=true;
        } else Shown += delegate { CheckRealm(); BeginCheck(); timer.Start(); };
        // Coordinates are designed at 96 DPI and scaled by the screen DPI; painting scales the
        // same way through ClientSize.
        AutoScaleDimensions=new SizeF(96f,96f); AutoScaleMode=AutoScaleMode.Dpi;
        ResumeLayout(true);
    }
    void CheckRealm(){
        // Fetches at most once every 15 seconds and never starts a second fetch while one is
        // running.
        if(!realmWorker.IsBusy && DateTime.UtcNow-lastRealmCheck>=TimeSpan.FromSeconds(15)){
            lastRealmCheck=DateTime.UtcNow;
            realmWorker.RunWorkerAsync();
        }
    }
    /// <summary>
    /// A missing resource throws, so the form cannot be built without its graphics.
    /// </summary>
    static Image LoadImage(string resource){
        using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){
            if(s==null) throw new FileNotFoundException("Launcher-Grafik fehlt: "+resource);
            // Image.FromStream needs its stream kept open, so the image is copied into a new
            // Bitmap and both the stream and the source can be disposed.
            using(Image source=Image.FromStream(s)) return new Bitmap(source);
        }
    }
    protected override void OnHandleCreated(EventArgs e){
        base.OnHandleCreated(e);
        // Attribute 20, DWMWA_USE_IMMERSIVE_DARK_MODE, set to 1 gives the window a dark title bar.
        // A missing DLL or entry point is ignored so the launcher still starts.
        try { int enabled=1; DwmSetWindowAttribute(Handle,20,ref enabled,4); } catch(DllNotFoundException) {} catch(EntryPointNotFoundException) {}
    }
    /// <summary>
    /// The two heading fonts are disposed after base.Dispose, once the status label that may still
    /// use one of them has been disposed with the child controls.
    /// </summary>
    protected override void Dispose(bool disposing){
        if(disposing){
            timer.Dispose(); worker.Dispose(); realmWorker.Dispose();
            if(landscape!=null) landscape.Dispose();
            if(logo!=null) logo.Dispose();
            if(Icon!=null) Icon.Dispose();
        }
        base.Dispose(disposing);
        if(disposing){ normalHeading.Dispose(); readyHeading.Dispose(); }
    }
    /// <summary>
    /// Paints in the 1100×680 design space scaled to the real client size, so the artwork lines up
    /// with DPI-scaled controls.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e){
        Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        g.ScaleTransform(ClientSize.Width/1100f,ClientSize.Height/680f);
        if(landscape!=null) g.DrawImage(landscape,new Rectangle(0,0,1100,680)); else g.Clear(BackColor);
        // A 90° gradient runs from alpha 25 at the top to alpha 195 at the bottom, darkening the
        // lower part where the panels sit.
        using(LinearGradientBrush dim=new LinearGradientBrush(new Rectangle(0,0,1100,680),Color.FromArgb(25,4,13,20),Color.FromArgb(195,4,13,20),90))
            g.FillRectangle(dim,0,0,1100,680);
        if(logo!=null) g.DrawImage(logo,new Rectangle(30,22,145,145));
        Frame(g,new Rectangle(32,222,636,357)); Frame(g,new Rectangle(700,222,372,184)); Frame(g,new Rectangle(700,418,372,161));
        using(Pen divider=new Pen(Color.FromArgb(94,120,139,147)))
        { g.DrawLine(divider,53,283,647,283); g.DrawLine(divider,724,283,1048,283); g.DrawLine(divider,724,474,1048,474); }
        // The status ring is green with a check mark when ready, otherwise gold with a 270° open
        // arc starting at 20°.
        Color accent = ready ? Color.FromArgb(142,229,149) : Color.FromArgb(215,185,124);
        using(SolidBrush soft=new SolidBrush(Color.FromArgb(65,accent))) g.FillEllipse(soft,65,321,64,64);
        using(Pen ring=new Pen(accent,2f)) g.DrawEllipse(ring,65,321,64,64);
        using(Pen mark=new Pen(accent,5)) {
            if(ready) g.DrawLines(mark,new[]{new Point(81,352),new Point(94,365),new Point(116,339)});
            else g.DrawArc(mark,83,339,28,28,20,270);
        }
        // Removes the scaling so nothing drawn later with this Graphics is scaled again.
        g.ResetTransform();
    }
    /// <summary>
    /// Draws a rounded panel filled and edged with radius 7, plus a fainter inner outline inset 4
    /// pixels with radius 5.
    /// </summary>
    void Frame(Graphics g,Rectangle b){
        using(GraphicsPath p=ThemeButton.Shape(b,7)){
            using(SolidBrush fill=new SolidBrush(Color.FromArgb(188,5,15,23))) g.FillPath(fill,p);
            using(Pen border=new Pen(Color.FromArgb(156,190,161,108))) g.DrawPath(border,p);
        }
        Rectangle inner=b; inner.Inflate(-4,-4);
        using(GraphicsPath p=ThemeButton.Shape(inner,5)) using(Pen divider=new Pen(Color.FromArgb(62,195,167,115))) g.DrawPath(divider,p);
    }
    /// <summary>
    /// For static text; callers ignore the returned label because it is never updated.
    /// </summary>
    Label LabelAt(string text,Rectangle bounds,Font font,Color color){
        var l=new Label(); AddLabel(l,bounds,font,color,text); return l;
    }
    void AddLabel(Label label,Rectangle bounds,Font font,Color color,string text){
        // With UseMnemonic off, "&" is shown literally; the transparent background lets the
        // painted landscape show through.
        label.UseMnemonic=false; label.Text=text; label.Bounds=bounds; label.Font=font; label.ForeColor=color; label.BackColor=Color.Transparent; Controls.Add(label);
    }
    void StyleButton(ThemeButton b,string text,Rectangle bounds,bool primary){
        // The primary button gets Georgia 23 bold and the others Segoe UI 11; the button text
        // doubles as the accessible name.
        b.Text=text; b.Bounds=bounds; b.Primary=primary; b.Font=new Font(primary?"Georgia":"Segoe UI",primary?23:11,primary?FontStyle.Bold:FontStyle.Regular); b.AccessibleName=text; Controls.Add(b);
    }
    void Open(string target){
        // Shell execution lets URLs, folders and the .ini file open in their default handlers; any
        // failure is shown in a message box instead of thrown.
        try { Process.Start(new ProcessStartInfo(target){UseShellExecute=true}); } catch(Exception ex) { MessageBox.Show(this,ex.Message,"DalteDor",MessageBoxButtons.OK,MessageBoxIcon.Information); }
    }
    void Settings(){
        using(Form dialog=new Form()){
            dialog.Text="Launcher-Einstellungen"; dialog.ClientSize=new Size(570,264); dialog.FormBorderStyle=FormBorderStyle.FixedDialog; dialog.StartPosition=FormStartPosition.CenterParent; dialog.MaximizeBox=dialog.MinimizeBox=false; dialog.BackColor=BackColor; dialog.ForeColor=ForeColor; dialog.Font=Font;
            Label info=new Label{Text="Update-Adresse:\n"+server+"\n\nÄnderungen an der Konfiguration gelten nach einem Neustart.",Bounds=new Rectangle(20,18,530,110)}; dialog.Controls.Add(info);
            Button folder=new Button{Text="Client-Ordner öffnen",Bounds=new Rectangle(20,152,205,36)}; folder.Click += delegate { Open(root); }; dialog.Controls.Add(folder);
            // If DalteDor.ini is missing, it is first created with an [Updates] section holding
            // the current server as BaseUrl, so the editor opens a working file.
            Button config=new Button{Text="Konfiguration bearbeiten",Bounds=new Rectangle(242,152,305,36)}; config.Click += delegate { string path=Path.Combine(root,"DalteDor.ini"); if(!File.Exists(path)) File.WriteAllText(path,"[Updates]"+Environment.NewLine+"BaseUrl="+server+Environment.NewLine); Open(path); }; dialog.Controls.Add(config);
            // Disabled while a check runs, because BeginCheck would ignore the request; Finished
            // clears repairRequested after the run.
            Button repair=new Button{Text="Client reparieren",Bounds=new Rectangle(20,208,205,36),Enabled=!worker.IsBusy}; repair.Click += delegate { dialog.Close(); launchAfterCheck=false; repairRequested=true; BeginCheck(); }; dialog.Controls.Add(repair);
            Label repairInfo=new Label{Text="Prüft sämtliche Spieldateien erneut.\nDas kann einige Minuten dauern.",Bounds=new Rectangle(242,208,305,42)}; dialog.Controls.Add(repairInfo);
            dialog.ShowDialog(this);
        }
    }
    void ShowProgress(ProgressInfo p){
        // The larger heading is chosen by an exact match on the ready text. A negative percent
        // gives a marquee; other values are clamped, so 140 shows 100.
        status.Font=p.Status=="Client ist aktuell"?readyHeading:normalHeading; status.Text=p.Status; detail.Text=p.Detail; bar.Style=p.Percent<0?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous; if(p.Percent>=0) bar.Value=Math.Max(0,Math.Min(100,p.Percent));
    }
    void BeginCheck(){
        // A running check is never restarted, so repeated clicks or timer ticks are ignored.
        if(worker.IsBusy) return;
        // Play and Retry stay locked until Finished runs; Invalidate repaints the status ring in
        // the not-ready style.
        ready=false; play.Enabled=retry.Enabled=false;
        updateConnection.Text="Update-Server wird geprüft"; updateConnection.ForeColor=muted;
        ShowProgress(new ProgressInfo(repairRequested?"Client wird repariert":"Update-Prüfung läuft",repairRequested?"Sämtliche Spieldateien werden erneut geprüft.":"Der aktuelle Client-Stand wird vom Server geprüft.",-1)); Invalidate(); worker.RunWorkerAsync();
    }
    void Finished(object sender,RunWorkerCompletedEventArgs e){
        // Runs once the worker is no longer busy, so this Close passes the FormClosing handler
        // that deferred the user's close.
        if(closeRequested){ timer.Stop(); Close(); return; }
        // A true result comes only from the self-update path in DoWork.
        if(e.Error==null && !e.Cancelled && e.Result is bool && (bool)e.Result){ timer.Stop(); Close(); return; }
        repairRequested=false;
        retry.Enabled=true; checkedAt.Text="Letzte Prüfung: "+DateTime.Now.ToString("dd.MM.yyyy, HH:mm");
        if(e.Error!=null || e.Cancelled){
            // Never offer gameplay for an unknown update state.
            waitingForGame=UpdateEngine.GameRunning(); launchAfterCheck=false;
            ready=false; play.Enabled=false; bar.Style=ProgressBarStyle.Continuous; bar.Value=0;
            status.Text="Update fehlgeschlagen"; detail.Text=e.Error!=null?e.Error.Message:"Update abgebrochen.";
            version.Text="Spielen gesperrt · Erneut prüfen oder Verbindung kontrollieren";
            updateConnection.Text="Update-Prüfung fehlgeschlagen"; updateConnection.ForeColor=Color.FromArgb(232,166,125);
            Program.Log(root,detail.Text); Invalidate(); return;
        }
        // Ready is set even while the game runs, with Play left disabled; the timer enables it
        // once the game has exited.
        ready=true; lastCheck=DateTime.UtcNow; play.Enabled=!UpdateEngine.GameRunning();
        updateConnection.Text="Update-Server erreichbar"; updateConnection.ForeColor=muted;
        status.Text="Client ist aktuell";
        detail.Text="Dein Spiel ist auf dem neuesten Stand.\nDeine Reise nach Evverio kann beginnen.";
        version.Text="Version "+engine.Version+" · "+engine.Changed+" Dateien aktualisiert";
        Invalidate();
        // Launches only when Play started this check; the flag is cleared first so a failed start
        // is not repeated by later checks.
        if(launchAfterCheck){
            launchAfterCheck=false;
            try {
                // The game may have been started during the check, so a second instance is refused
                // with an error.
                if(UpdateEngine.GameRunning()) throw new IOException("Der Client läuft bereits.");
                // Starts Evverio.exe directly from the install folder with that folder as its
                // working directory.
                Process.Start(new ProcessStartInfo(Path.Combine(root,"Evverio.exe")){WorkingDirectory=root,UseShellExecute=false});
                play.Enabled=false; status.Text="Evverio wird gestartet";
                detail.Text="Sonnenkalender, Nachtbeleuchtung und Live-Wetter werden geladen.";
            }
            catch(Exception ex) { ready=false; play.Enabled=false; status.Text="Client konnte nicht gestartet werden"; detail.Text=ex.Message; Program.Log(root,ex.Message); Invalidate(); }
        }
    }
    /// <summary>
    /// Shows the form far off-screen and pumps messages so it can be captured to a PNG with
    /// DrawToBitmap, then hides it.
    /// </summary>
    public void Render(string path){
        StartPosition=FormStartPosition.Manual; Location=new Point(-32000,-32000); Show(); Application.DoEvents();
        using(Bitmap b=new Bitmap(Width,Height)) { DrawToBitmap(b,new Rectangle(0,0,Width,Height)); b.Save(path,ImageFormat.Png); }
        Hide();
    }
    /// <summary>
    /// Sets the failed-check texts without running a check, then captures the window.
    /// </summary>
    public void RenderFailure(string path){
        ready=false; ShowProgress(new ProgressInfo("Update fehlgeschlagen","Update-Server ist nicht erreichbar. Bitte die Verbindung und die Server-Adresse prüfen.",0));
        play.Enabled=false;
        version.Text="Designvorschau · Spielen bleibt bei Fehlern gesperrt";
        updateConnection.Text="Update-Prüfung fehlgeschlagen"; updateConnection.ForeColor=Color.FromArgb(232,166,125);
        Render(path);
    }
    /// <summary>
    /// Adds a second completion handler, which runs after Finished because it was subscribed later.
    /// It writes the Play state and status text as JSON, saves a screenshot with the extension
    /// changed ("out.json" gives "out.png"), then closes the form. It starts no check itself.
    /// </summary>
    public void TestCapture(string path){
        StartPosition=FormStartPosition.Manual; Location=new Point(-32000,-32000);
        worker.RunWorkerCompleted += delegate {
            var result=new UiTestResult{PlayEnabled=play.Enabled,Status=status.Text};
            using(FileStream f=File.Create(path)) new DataContractJsonSerializer(typeof(UiTestResult)).WriteObject(f,result);
            using(Bitmap b=new Bitmap(Width,Height)) { DrawToBitmap(b,new Rectangle(0,0,Width,Height)); b.Save(Path.ChangeExtension(path,".png"),ImageFormat.Png); }
            timer.Stop(); Close();
        };
    }
}
}
