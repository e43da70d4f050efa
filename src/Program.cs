using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CastCommandCompanion
{
    // Einstellungen, die den Neustart überleben
    public class Settings
    {
        internal static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CastCommandCompanion");
        private static readonly string FilePath = Path.Combine(Dir, "einstellungen.json");
        internal static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();

        public string Id = "", Name = "", Host = "", Key = "";
        public bool Camera = true;          // Kameras an CastCommand senden (false = im Fenster abgewählt)
        public string CamDevices = "";      // zuletzt gewünschte Kameraliste (Komma-getrennt)
        public string UiAccent = "";        // „#A057B0“-Stil (Theme-Farbe von CastCommand) oder leer = Standard-Violett
        public string StreamDeckOffered = ""; // Kopplung vorgeschlagen für diesen Mac?
        public bool StreamDeckDone = false; // Mac-seitig gebaut + gestartet?
        public bool AutoUpdate = true;      // Updates automatisch holen + anwenden (ohne Nachfrage)
        public bool StreamDeckAuto = true;  // Stream-Deck-Plugin still installieren und aktuell halten (umschaltbar im Fenster)

        public static Settings Load()
        {
            // Any read or parse error, including a corrupt file, falls back to defaults rather
            // than stopping startup.
            try
            {
                if (File.Exists(FilePath))
                    return Json.Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Settings();
            }
            catch { }
            return new Settings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Dir);
            // Writing to a temp file first means a crash mid-write leaves the old file intact
            // instead of a truncated one.
            File.WriteAllText(FilePath + ".tmp", Json.Serialize(this), Encoding.UTF8);
            // File.Move fails if the target exists, so the old file is deleted first; a crash
            // between these two lines leaves only the .tmp file.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(FilePath + ".tmp", FilePath);
        }
    }

    // Der Companion im Tray: findet CastCommand, lässt sich zulassen, meldet diesen PC und sendet seine Kameras.
    public class CompanionContext : ApplicationContext
    {
        public readonly Settings Cfg;
        public bool Connected, CameraRunning;
        public int CameraCount;
        public string Status = "";
        public DateTime LastReport = DateTime.MinValue;

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        readonly NotifyIcon tray;
        readonly InfoForm form;
        DateTime nextReport = DateTime.MinValue;
        string deckOffered = "";    // Plugin-Version, die CastCommand zuletzt angeboten hat
        string camError = "";       // gescheiterter Kamerastart: nicht bei jedem Tick neu versuchen
        WebView2 web;
        bool busy;

        public CompanionContext(bool trayOnly)
        {
            Cfg = Settings.Load();
            if (Cfg.Id == "")
            {
                Cfg.Id = Guid.NewGuid().ToString();
                Cfg.Name = Environment.MachineName;
                Cfg.Save();
            }
            Log.Write("Companion " + Application.ProductVersion + " gestartet");
            form = new InfoForm(this);
            var menu = new ContextMenuStrip();
            menu.Items.Add("Companion öffnen", null, (s, e) => ShowInfo());
            menu.Items.Add("Companion beenden", null, (s, e) => QuitApp());
            tray = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = "CastCommand Companion", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (s, e) => ShowInfo();
            timer.Tick += (s, e) => Tick();
            timer.Start();
            if (!trayOnly)
                ShowInfo();
            Tick();
        }

        void ShowInfo()
        {
            form.Show();
            form.Activate();
        }

        // Statuszeile; jede Änderung kommt ins Protokoll.
        void Say(string text)
        {
            if (text != Status)
                Log.Write(text);
            Status = text;
        }

        // Alle 2 s: ohne Host suchen, ohne Schlüssel um Zulassung bitten, sonst alle 30 s melden.
        async void Tick()
        {
            if (busy)
                return;
            busy = true;
            try
            {
                if (Cfg.Host == "")
                    Find();
                else if (Cfg.Key == "")
                    await PairAsync();
                else if (DateTime.Now >= nextReport)
                    await ReportAsync();
                if (!Connected || !Cfg.Camera)
                    StopCamera();
                else if (web == null && camError == "")
                    StartCamera();
                if (Connected && Cfg.AutoUpdate && DateTime.Now - Updater.LastCheck > TimeSpan.FromHours(6))
                    await UpdateNowAsync();
            }
            finally { busy = false; }
        }

        void Find()
        {
            try
            {
                string host = Discovery.Poll();
                if (host == null)
                {
                    Say("Suche CastCommand im Heimnetz …");
                    return;
                }
                Cfg.Host = host;
                Cfg.Save();
                Say("CastCommand gefunden: " + host);
            }
            catch (Exception ex) { Say("Suche nach CastCommand fehlgeschlagen: " + ex.Message); }
        }

        async Task PairAsync()
        {
            try
            {
                var a = Settings.Json.Deserialize<Dictionary<string, object>>(await http.GetStringAsync(Cfg.Host + "/companion/pair?id=" + Uri.EscapeDataString(Cfg.Id) + "&name=" + Uri.EscapeDataString(Cfg.Name)));
                string key = a["key"] as string ?? "";
                if (key == "")
                {
                    Say("Am Haupt-PC in CastCommand „Zulassen“ klicken, damit sich dieser PC verbinden darf.");
                    return;
                }
                Cfg.Key = key;
                Cfg.Save();
                Say("Von CastCommand zugelassen.");
                await ReportAsync();
            }
            catch (Exception ex) { Say("Anmeldung bei CastCommand fehlgeschlagen: " + ex.Message); }
        }

        async Task ReportAsync()
        {
            var obs = Obs.Read();
            string body = Settings.Json.Serialize(new
            {
                id = Cfg.Id, key = Cfg.Key, name = Cfg.Name, ip = Discovery.OwnIpFor(Cfg.Host), version = Application.ProductVersion,
                camera = Cfg.Camera, cameras = CamDeviceList,
                obs = obs != null && obs.Enabled ? new { port = obs.Port, auth = obs.AuthRequired, password = obs.Password } : null
            });
            try
            {
                using (var r = await http.PostAsync(Cfg.Host + "/companion/report", new StringContent(body, Encoding.UTF8, "application/json")))
                {
                    // 403: CastCommand kennt den Schlüssel nicht (mehr) → neu zulassen lassen.
                    if (r.StatusCode == HttpStatusCode.Forbidden)
                    {
                        Connected = false;
                        Cfg.Key = "";
                        Cfg.Save();
                        Say("CastCommand kennt diesen PC nicht mehr – neue Anmeldung.");
                        return;
                    }
                    r.EnsureSuccessStatusCode();
                    var a = Settings.Json.Deserialize<Dictionary<string, object>>(await r.Content.ReadAsStringAsync());
                    Connected = true;
                    LastReport = DateTime.Now;
                    nextReport = LastReport.AddSeconds(30);
                    deckOffered = a["deck"] as string ?? "";
                    string accent = a["accent"] as string ?? "";
                    if (accent != Cfg.UiAccent)
                    {
                        Cfg.UiAccent = accent;
                        Cfg.Save();
                    }
                }
                Say(camError != "" ? camError : "Meldet sich alle 30 Sekunden bei CastCommand.");
                if (Cfg.StreamDeckAuto)
                    await StreamDeckAsync(false);
            }
            catch (Exception ex)
            {
                // Nicht erreichbar: beim nächsten Tick wieder versuchen.
                Connected = false;
                Say("CastCommand gerade nicht erreichbar: " + ex.Message);
            }
        }

        // Sofort melden (Name oder Kamera geändert), nicht erst nach 30 s.
        void ReportSoon()
        {
            nextReport = DateTime.MinValue;
            Tick();
        }

        public void Reconnect()
        {
            Cfg.Host = Cfg.Key = "";
            Cfg.Save();
            Connected = false;
            camError = "";
            StopCamera();
            Say("Neu verbinden: suche CastCommand …");
        }

        public void RenamePc()
        {
            string name = Prompt.Show("Diesen PC umbenennen", "Unter diesem Namen zeigt CastCommand diesen PC an:", Cfg.Name);
            if (string.IsNullOrWhiteSpace(name))
                return;
            Cfg.Name = name.Trim();
            Cfg.Save();
            Log.Write("PC umbenannt in " + Cfg.Name);
            ReportSoon();
        }

        // Angeschlossene Kameras laut WMI; ohne WMI (Mono) eine leere Liste.
        public static List<string> SystemCameras()
        {
            var list = new List<string>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'"))
                    foreach (ManagementBaseObject o in s.Get())
                        list.Add((string)o["Name"]);
            }
            catch (Exception ex) { Log.Write("Kameras nicht lesbar (WMI): " + ex.Message); }
            return list;
        }

        public List<string> CamDeviceList => Cfg.CamDevices.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        public void SetCamDevices(IEnumerable<string> names)
        {
            Cfg.CamDevices = string.Join(",", names);
            Log.Write("Kameraauswahl: " + (Cfg.CamDevices == "" ? "eine, Wahl in CastCommand" : Cfg.CamDevices));
            CameraChanged();
        }

        public void SetCamera(bool on)
        {
            Cfg.Camera = on;
            Log.Write("Kamera senden: " + (on ? "an" : "aus"));
            CameraChanged();
        }

        // Speichern, Senden mit der neuen Wahl neu starten (nächster Tick) und CastCommand gleich Bescheid geben.
        void CameraChanged()
        {
            Cfg.Save();
            camError = "";
            StopCamera();
            ReportSoon();
        }

        // Verstecktes WebView2 mit CastCommands Kameraseite; die Seite meldet „kameras:N“.
        async void StartCamera()
        {
            string url = Cfg.Host + "/companion/camera?id=" + Uri.EscapeDataString(Cfg.Id) + "&key=" + Uri.EscapeDataString(Cfg.Key) + "&devices=" + Uri.EscapeDataString(Cfg.CamDevices);
            Log.Write("Kamera: öffne " + url);
            WebView2 w = null;
            try
            {
                w = web = new WebView2();
                IntPtr h = w.Handle;    // WebView2 startet erst mit Fenster-Handle
                // CastCommand spricht im Heimnetz http: ohne diese Freigabe gibt Chromium der Seite keine Kamera.
                var env = await CoreWebView2Environment.CreateAsync(null, null, new CoreWebView2EnvironmentOptions("--unsafely-treat-insecure-origin-as-secure=" + Cfg.Host));
                await w.EnsureCoreWebView2Async(env);
                w.CoreWebView2.PermissionRequested += (s, e) =>
                {
                    if (e.PermissionKind == CoreWebView2PermissionKind.Camera)
                        e.State = CoreWebView2PermissionState.Allow;
                };
                w.WebMessageReceived += (s, e) =>
                {
                    string m = e.TryGetWebMessageAsString();
                    if (web == w && m.StartsWith("kameras:") && int.TryParse(m.Substring(8), out int n))
                    {
                        CameraCount = n;
                        CameraRunning = n > 0;
                        Log.Write("Kamera: " + n + " laufen");
                    }
                };
                w.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                if (web != w)
                    return;
                web = null;
                w?.Dispose();
                camError = "Kamera startet nicht: " + ex.Message + " – " + url;
                Say(camError);
            }
        }

        void StopCamera()
        {
            if (web != null)
            {
                web.Dispose();
                web = null;
                Log.Write("Kamera: gestoppt");
            }
            CameraRunning = false;
            CameraCount = 0;
        }

        // force (Knopf): sofort installieren; sonst nur, wo das Plugin fehlt oder CastCommand eine andere Version anbietet.
        public async Task StreamDeckAsync(bool force)
        {
            if (!force && (!StreamDeck.SoftwareInstalled || deckOffered == "" || StreamDeck.Installed && StreamDeck.InstalledVersion == deckOffered))
                return;
            if (!Connected || !StreamDeck.SoftwareInstalled)
            {
                Say("Stream-Deck-Plugin nicht installiert: " + (!Connected ? "nicht mit CastCommand verbunden." : "Stream-Deck-Software fehlt."));
                return;
            }
            try
            {
                StreamDeck.Install(await http.GetByteArrayAsync(Cfg.Host + "/companion/streamdeck"));
                Say("Stream-Deck-Plugin " + StreamDeck.InstalledVersion + " installiert.");
            }
            catch (Exception ex) { Say("Stream-Deck-Plugin nicht installiert: " + ex.Message); }
        }

        public async Task<string> UpdateNowAsync()
        {
            await Updater.CheckAsync(http, Connected ? Cfg.Host : "");
            return Updater.LastResult;
        }

        public void QuitApp()
        {
            timer.Stop();
            StopCamera();
            Discovery.Stop();
            tray.Visible = false;
            tray.Dispose();
            form.Dispose();
            Log.Write("Companion beendet");
            ExitThread();
        }
    }

    static class Program
    {
        // Entrypoint mit Einmal-Prüfung: ein laufender Companion reicht – weitere
        // Instanzen teilten sich sonst den bekannten Port und fingen Bilder anderer ab.
        // --port N überschreibt den Discovery-Port → eine zweite
        // parallel laufende Instanz für Loopback-Tests.
        [STAThread]
        static void Main(string[] args)
        {
            bool eigene;
            // The mutex name is session-local, so a second start in the same session finds it held
            // and stops here; the using block keeps the mutex owned until Run returns.
            using (new Mutex(true, "CastCommandCompanion-einmal", out eigene))
            {
                if (!eigene)
                {
                    MessageBox.Show("Der CastCommand Companion läuft schon (Symbol unten rechts neben der Uhr).", "CastCommand Companion");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Raises the per-host limit on concurrent HttpWebRequest connections to 64.
                ServicePointManager.DefaultConnectionLimit = 64;
                // The port override needs a parsable number right after --port; otherwise
                // Discovery.Port keeps its value, e.g. "--port abc" is ignored.
                int portIndex = Array.IndexOf(args, "--port");
                if (portIndex >= 0 && portIndex + 1 < args.Length && int.TryParse(args[portIndex + 1], out int port))
                    Discovery.Port = port;
                Application.Run(new CompanionContext(args.Contains("--tray")));
            }
        }
    }
}
