using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Management;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CastCommandCompanion
{
    // Einstellungen, die den Neustart überleben
    public class Settings
    {
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CastCommandCompanion");
        private static readonly string FilePath = Path.Combine(Dir, "einstellungen.json");
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();

        public string Id = "", Name = "", Host = "", Key = "";
        public bool Camera = true;          // sich additiv melden (false = Kamera-Einstellung im Lobby-Dialog wurde abgewählt)
        public string CamDevices = "";      // zuletzt gewünschte Kameraliste (Komma-getrennt)
        public string UiAccent = "";        // „A057B0"-Stil (Basis von --fc) oder leer = Standard-Violett
        public string StreamDeckOffered = ""; // Kopplung vorgeschlagen für diesen Mac?
        public bool StreamDeckDone = false; // Mac-seitig gebaut + gestartet?
        public bool AutoUpdate = true;      // Updates automatisch holen + anwenden (ohne Nachfrage)
        public bool StreamDeckAuto = true;  // fehlende Voraussetzung still nachholen (umschaltbar im Kontextmenü, gilt für alle Gäste)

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

    static class Program
    {
        // Entrypoint mit Einmal-Prüfung: ein laufender Companion reicht – weitere
        // Instanzen teilten sich sonst den bekannten Port und fingen Bilder anderer ab.
        // --port N überschreibt den Discovery-Port → eine zweite
        // paralell laufende Instanz für Loopback-Tests.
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
                int pi = Array.IndexOf(args, "--port");
                if (pi >= 0 && pi + 1 < args.Length && int.TryParse(args[pi + 1], out int pp))
                    Discovery.Port = pp;
                Application.Run(new CompanionContext(args.Contains("--tray")));
            }
        }
    }
}
