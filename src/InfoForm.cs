/*
 * Shows the companion's status and settings window and forwards each user action to the shared
 * CompanionContext. The constructor stacks sections, labels, checkboxes and buttons from top to
 * bottom with a running y offset. It hooks each setting straight to the context or its config and
 * starts the timer that drives RefreshStatus. RefreshStatus first reapplies the accent colour,
 * then rebuilds the status labels from the context, config, OBS, Stream Deck and updater state,
 * but only while the window is visible. Controls that carry the accent are collected in two lists
 * so ApplyAccent can recolour them later, and a close by the user only hides the window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CastCommandCompanion
{
    // Oberfläche, im CastCommand-Stil (dunkel, Violett-Akzente).
    class InfoForm : Form
    {
        /// <summary>
        /// The shared context supplies config, connection and camera state, and receives every
        /// change made in this window.
        /// </summary>
        readonly CompanionContext app;
        readonly Label lConn = new Label();
        readonly Label lPc = new Label();
        readonly Label lCam = new Label();
        readonly Label lObs = new Label();
        readonly Label lDeck = new Label();
        readonly Label lVer = new Label();
        readonly Label lState = new Label();
        readonly CheckBox cCam = new CheckBox { Text = "Kamera(s) dieses PCs an CastCommand senden" };
        readonly CheckBox cAuto = new CheckBox { Text = "Mit Windows starten" };
        readonly CheckBox cUpd = new CheckBox { Text = "Companion automatisch aktualisieren" };
        readonly CheckBox cDeck = new CheckBox { Text = "Stream-Deck-Plugin automatisch installieren und aktuell halten" };
        /// <summary>
        /// Status is polled every 2 s by RefreshStatus, not pushed by the context. Labels can therefore
        /// lag state changes by up to one interval.
        /// </summary>
        readonly Timer tick = new Timer { Interval = 2000 };

        // Farben im CastCommand-Stil: dunkles Panel, Violett-Akzent.
        static readonly Color Bg = Color.FromArgb(24, 21, 34);
        static readonly Color Panel = Color.FromArgb(34, 30, 48);
        static readonly Color Txt = Color.FromArgb(236, 234, 245);
        static readonly Color Muted = Color.FromArgb(160, 155, 180);
        /// <summary>
        /// Not readonly: it starts as the default violet and is replaced by ApplyAccent; new
        /// controls take the current value and are recoloured through accentFg and accentBtn when
        /// it changes.
        /// </summary>
        Color Accent = Color.FromArgb(155, 92, 255);

        public InfoForm(CompanionContext app)
        {
            this.app = app;
            Text = "CastCommand Companion";
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            // Provisional size; the real height is set from the final y at the end of the
            // constructor.
            ClientSize = new Size(560, 640);
            BackColor = Bg;
            ForeColor = Txt;
            Font = new Font("Segoe UI", 9.5f);

            int y = 14;
            Controls.Add(new Label { Text = "CastCommand Companion", Font = new Font("Segoe UI Semibold", 16), AutoSize = true, Left = 18, Top = y, ForeColor = Txt });
            Controls.Add(new Label { Text = "Version " + System.Windows.Forms.Application.ProductVersion, AutoSize = true, ForeColor = Accent, Left = 20, Top = y + 34 });
            // The version label is the control just added, so Controls[Count - 1] registers it for
            // accent recolouring.
            accentFg.Add(Controls[Controls.Count - 1]);
            y += 62;

            y = Section("Was macht der Companion?", y);
            Controls.Add(new Label { Left = 20, Top = y, Width = 520, Height = 64, ForeColor = Muted,
                Text = "Der kleine Helfer für den zweiten PC beim Streamen mit zwei PCs: Er findet CastCommand im Heimnetz, sendet die Kameras dieses PCs (mit Hintergrund und Effekten aus CastCommand), meldet den OBS-Zugang dieses PCs und installiert das Stream-Deck-Plugin. Er läuft unten rechts neben der Uhr." });
            y += 70;

            y = Section("Status", y);
            // The array order is the display order; lState comes first and gets a taller 36 px
            // slot instead of 22 px for a two-line message.
            foreach (var l in new[] { lState, lConn, lPc, lCam, lObs, lDeck })
            {
                l.Left = 20; l.Top = y; l.Width = 520; l.Height = 21; l.ForeColor = Txt;
                Controls.Add(l);
                y += l == lState ? 36 : 22;
            }
            lState.ForeColor = Muted;
            lState.Height = 36;
            y += 14;

            y = Section("Einstellungen", y);
            foreach (var c in new[] { cCam, cAuto, cUpd, cDeck })
            {
                c.Left = 20; c.Top = y; c.Width = 520; c.Height = 24; c.ForeColor = Txt;
                Controls.Add(c);
                y += 26;
            }
            // Initial states are set before the CheckedChanged handlers are attached, so loading
            // them neither writes the config nor toggles autostart.
            cCam.Checked = app.Cfg.Camera;
            cAuto.Checked = Autostart.IsOn;
            cUpd.Checked = app.Cfg.AutoUpdate;
            cDeck.Checked = app.Cfg.StreamDeckAuto;
            cCam.CheckedChanged += (s, e) => app.SetCamera(cCam.Checked);
            cAuto.CheckedChanged += (s, e) => Autostart.Set(cAuto.Checked);
            // Both settings are saved on every toggle; there is no separate apply step.
            cUpd.CheckedChanged += (s, e) => { app.Cfg.AutoUpdate = cUpd.Checked; app.Cfg.Save(); };
            cDeck.CheckedChanged += (s, e) => { app.Cfg.StreamDeckAuto = cDeck.Checked; app.Cfg.Save(); };

            // Kameraauswahl: alle an diesem PC angeschlossenen Kameras (mehrere sind möglich).
            Controls.Add(new Label { Text = "Welche Kameras senden? (keine angehakt = eine Kamera, Auswahl in CastCommand)", Left = 20, Top = y + 2, Width = 520, Height = 20, ForeColor = Muted });
            y += 24;
            camList = new CheckedListBox { Left = 20, Top = y, Width = 400, Height = 86, CheckOnClick = true, BackColor = Panel, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            Controls.Add(camList);
            // FillCams sets this flag while repopulating so that ItemCheck ignores check changes
            // made by code.
            filling = false;
            camList.ItemCheck += (s, e) =>
            {
                if (filling)
                    return;
                // ItemCheck fires before the check state changes, so BeginInvoke defers reading
                // CheckedItems until the new state is applied. Names starting with "(" are
                // placeholders such as the empty-list entry and are never sent; an empty selection
                // is sent as an empty list.
                BeginInvoke(new Action(() => app.SetCamDevices(camList.CheckedItems.Cast<object>().Select(o => o.ToString()).Where(n => !n.StartsWith("(")))));
            };
            // Rescans the system cameras; saved choices stay listed and checked.
            Btn("Neu suchen", 430, y, 110, (s, e) => FillCams());
            FillCams();
            y += 92;

            // Aktionen in Zweierreihen: Namen/Verbinden | Stream-Deck-Plugin/Protokoll | Updates | Schließen/Beenden.
            Btn("Diesen PC umbenennen …", 20, y, 250, (s, e) => { app.RenamePc(); RefreshStatus(); });
            Btn("Neu mit CastCommand verbinden", 290, y, 250, (s, e) =>
            {
                // Reconnects only after confirmation, because the main PC must approve the pairing
                // again.
                if (MessageBox.Show(this, "Die Verbindung zu CastCommand trennen und neu suchen? Am Haupt-PC muss danach wieder „Zulassen“ geklickt werden.", "CastCommand Companion", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    app.Reconnect();
            });
            y += 40;
            // Status is refreshed right after the install finishes, so lDeck shows the result
            // without waiting for the next tick.
            Btn("Stream-Deck-Plugin jetzt installieren", 20, y, 250, async (s, e) => { await app.StreamDeckAsync(true); RefreshStatus(); });
            Btn("Protokoll öffnen", 290, y, 250, (s, e) =>
            {
                // UseShellExecute lets the shell open the log file with its associated program;
                // any exception shows a hint instead of propagating.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Log.FilePath) { UseShellExecute = true }); }
                catch { MessageBox.Show(this, "Noch kein Protokoll vorhanden."); }
            });
            y += 48;

            y = Section("Update", y);
            lVer.Left = 20; lVer.Top = y; lVer.Width = 330; lVer.Height = 40; lVer.ForeColor = Muted;
            Controls.Add(lVer);
            bUpd = Btn("Jetzt nach Updates suchen", 360, y, 180, async (s, e) =>
            {
                // The button stays disabled until the check returns, so this button starts only
                // one check at a time.
                bUpd.Enabled = false;
                // RefreshStatus leaves lVer alone while its text starts with "Prüfe". The timer
                // therefore does not overwrite the in-progress message before the result arrives.
                lVer.Text = "Prüfe …";
                string res = await app.UpdateNowAsync();
                lVer.Text = res;
                bUpd.Enabled = true;
            });
            y += 52;

            Btn("Schließen", 300, y, 120, (s, e) => Hide());
            Btn("Companion beenden", 430, y, 110, (s, e) =>
            {
                if (MessageBox.Show(this, "Companion beenden? Kameras dieses PCs und der OBS-Zugang stehen CastCommand dann nicht mehr zur Verfügung.", "CastCommand Companion", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    app.QuitApp();
            });
            // Final height follows the last row: content ends at y, plus 50 px for the bottom
            // buttons and margin.
            ClientSize = new Size(560, y + 50);

            // Only a user close is cancelled and turned into Hide, which keeps the form and its
            // timer alive; other close reasons let the form close.
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            tick.Tick += (s, e) => RefreshStatus();
            tick.Start();
            RefreshStatus();
        }

        /// <summary>
        /// Adds an upper-case accent heading and a 1 px divider 20 px below it, registers the
        /// heading for recolouring, and returns the y where content continues, 28 px lower. For
        /// example, y = 76 puts the heading at 76 and the divider at 96, and the next content
        /// starts at 104.
        /// </summary>
        int Section(string text, int y)
        {
            Label l = new Label { Text = text.ToUpperInvariant(), Left = 18, Top = y, AutoSize = true, ForeColor = Accent, Font = new Font("Segoe UI Semibold", 9f) };
            Controls.Add(l);
            accentFg.Add(l);
            Controls.Add(new Label { Left = 18, Top = y + 20, Width = 524, Height = 1, BackColor = Color.FromArgb(0x3c, 0x36, 0x54) });
            return y + 28;
        }

        readonly System.Collections.Generic.List<Control> accentFg = new System.Collections.Generic.List<Control>();
        readonly System.Collections.Generic.List<Button> accentBtn = new System.Collections.Generic.List<Button>();

        // Akzentfarbe nach CastCommand-Theme (UiAccent) neu einfärben – das Violett des Companions ist nur der Vorgabewert.
        string appliedAccent = "";
        /// <summary>
        /// Reads UiAccent on every refresh but recolours only when the string differs from the last
        /// applied one. A null value becomes "", which equals the initial appliedAccent, so the
        /// default violet stays without any recolouring.
        /// </summary>
        void ApplyAccent()
        {
            string a = app.Cfg.UiAccent ?? "";
            if (a == appliedAccent)
                return;
            appliedAccent = a;
            // Only seven-character values are parsed as HTML colours, e.g. "#3FA0FF"; any other
            // length, or a value that ColorTranslator rejects, falls back to the default violet.
            try { Accent = a.Length == 7 ? ColorTranslator.FromHtml(a) : Color.FromArgb(155, 92, 255); }
            catch { Accent = Color.FromArgb(155, 92, 255); }
            foreach (Control c in accentFg)
                c.ForeColor = Accent;
            foreach (Button b in accentBtn)
                b.FlatAppearance.BorderColor = Accent;
        }

        /// <summary>
        /// Creates a flat button with a fixed height of 32 px, registers it for accent recolouring,
        /// and returns it so a caller can keep a reference, as done for bUpd.
        /// </summary>
        Button Btn(string text, int x, int y, int w, EventHandler click)
        {
            Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Panel, ForeColor = Txt, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Accent;
            b.Click += click;
            Controls.Add(b);
            accentBtn.Add(b);
            return b;
        }

        /// <summary>
        /// Does nothing while the form is hidden, so timer ticks in that state are skipped.
        /// </summary>
        void RefreshStatus()
        {
            if (!Visible)
                return;
            ApplyAccent();
            var c = app.Cfg;
            lState.Text = app.Status;
            lConn.Text = app.Connected
                ? "✔ Verbunden mit CastCommand – " + c.Host.Replace("http://", "") + (app.LastReport > DateTime.MinValue ? " (zuletzt gemeldet " + app.LastReport.ToString("HH:mm") + ")" : "")
                : (string.IsNullOrEmpty(c.Key) ? "✖ Noch nicht verbunden – am Haupt-PC „Zulassen“ klicken" : "✖ CastCommand gerade nicht erreichbar");
            lConn.ForeColor = app.Connected ? Color.FromArgb(110, 220, 140) : Color.FromArgb(240, 150, 120);
            // The local IP is looked up only when a host is known; an empty result leaves out the
            // " · address" part.
            var own = string.IsNullOrEmpty(c.Host) ? "" : Discovery.OwnIpFor(c.Host);
            lPc.Text = "Dieser PC: " + c.Name + (string.IsNullOrEmpty(own) ? "" : " · " + own);
            // Camera line: off; on and running, with plural text when CameraCount > 1; or on but
            // waiting for the connection.
            lCam.Text = "Kamera: " + (!c.Camera ? "aus" : (app.CameraRunning ? (app.CameraCount > 1 ? app.CameraCount + " Kameras werden an CastCommand gesendet" : "wird an CastCommand gesendet") : "eingeschaltet, startet nach der Verbindung"));
            // A null result from Obs.Read means OBS was not found. Otherwise the label reports
            // whether the WebSocket server is enabled and, if it is, its port and whether a
            // password is set.
            var obs = Obs.Read();
            lObs.Text = "OBS: " + (obs == null ? "nicht gefunden (OBS 28 oder neuer nötig)"
                : (!obs.Enabled ? "gefunden, WebSocket-Server ist aus (OBS → Werkzeuge → WebSocket-Server-Einstellungen)"
                : "WebSocket an, Port " + obs.Port + (obs.AuthRequired ? ", mit Passwort" : "") + " – Zugang wird an CastCommand gemeldet"));
            lDeck.Text = "Stream Deck: " + (!StreamDeck.SoftwareInstalled ? "Software nicht installiert" : (StreamDeck.Installed ? "CastCommand-Plugin " + StreamDeck.InstalledVersion + " installiert" : "Software da, Plugin noch nicht installiert"));
            // While a button-started update check is pending, its "Prüfe …" text is kept.
            // Otherwise the label shows the installed version and either the last check result
            // with its time or the auto-update mode.
            if (!lVer.Text.StartsWith("Prüfe"))
                lVer.Text = "Installiert: " + System.Windows.Forms.Application.ProductVersion + Environment.NewLine +
                    (Updater.LastCheck > DateTime.MinValue ? Updater.LastResult + " (" + Updater.LastCheck.ToString("HH:mm") + ")" : (c.AutoUpdate ? "Sucht automatisch alle 6 Stunden." : "Automatische Updates sind aus."));
        }

        // Kameras dieses PCs (Namen) für das Mehrfach-Auswahlfeld.
        System.Windows.Forms.CheckedListBox camList;
        System.Windows.Forms.Button bUpd;
        bool filling;

        /// <summary>
        /// Rebuilds the list from the cameras Windows reports plus the saved choice. Distinct keeps
        /// one entry per name, so system cameras A and B with a saved choice of C give A, B, C with
        /// only C checked. If both sources are empty, a placeholder is added, which the ItemCheck
        /// handler filters out.
        /// </summary>
        void FillCams()
        {
            filling = true;
            camList.Items.Clear();
            var chosen = app.CamDeviceList;
            // Alle anschließbaren Kameras (Windows), nicht nur die virtuellen aus OBS – sonst ist die eigene Webcam
            // nicht wählbar, solange eine virtuelle Kamera im System hängt. Gewählte Kamera, die gerade fehlt, bleibt sichtbar.
            foreach (string n in CompanionContext.SystemCameras().Concat(chosen).Distinct())
                camList.Items.Add(n, chosen.Contains(n));
            if (camList.Items.Count == 0)
                camList.Items.Add("(keine Kamera gefunden)", false);
            filling = false;
        }
    }
}
