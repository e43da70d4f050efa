using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CastCommandCompanion
{
    // Holt neuere Companion-Versionen von CastCommand und tauscht die laufende exe aus.
    static class Updater
    {
        public static DateTime LastCheck = DateTime.MinValue;
        public static string LastResult = "";

        // host: CastCommand, leer = nicht verbunden.
        public static async Task CheckAsync(HttpClient http, string host)
        {
            LastCheck = DateTime.Now;
            try
            {
                if (host == "")
                    throw new InvalidOperationException("nicht verbunden");
                string offered = (await http.GetStringAsync(host + "/companion/version")).Trim();
                if (Full(offered) <= Full(Application.ProductVersion))
                {
                    LastResult = "Aktuell – Version " + Application.ProductVersion + " ist die neueste.";
                    Log.Write("Update: " + LastResult);
                    return;
                }
                Log.Write("Update: lade Version " + offered);
                Replace(Application.ExecutablePath, await http.GetByteArrayAsync(host + "/companion/download"));
                LastResult = "Version " + offered + " installiert, Companion startet neu.";
                Log.Write("Update: " + LastResult);
                Application.Restart();
            }
            catch (Exception ex)
            {
                LastResult = "Update-Suche fehlgeschlagen: " + ex.Message;
                Log.Write(LastResult);
            }
        }

        // "1.2" und "1.2.0.0" sind dieselbe Version.
        static Version Full(string v)
        {
            var p = Version.Parse(v);
            return new Version(p.Major, p.Minor, Math.Max(p.Build, 0), Math.Max(p.Revision, 0));
        }

        // Die laufende exe lässt sich umbenennen, nicht überschreiben: neu → .neu, laufend → .alt, .neu → exe.
        internal static void Replace(string exe, byte[] bytes)
        {
            File.WriteAllBytes(exe + ".neu", bytes);
            if (File.Exists(exe + ".alt"))
                File.Delete(exe + ".alt");
            File.Move(exe, exe + ".alt");
            File.Move(exe + ".neu", exe);
        }
    }
}
