using System;
using System.IO;
using System.Text;

namespace CastCommandCompanion
{
    // Protokoll neben den Einstellungen – „Protokoll öffnen“ zeigt es an.
    static class Log
    {
        public static readonly string FilePath = Path.Combine(Settings.Dir, "protokoll.txt");

        public static void Write(string text)
        {
            // Ein Protokoll, das sich nicht schreiben lässt, darf den Companion nicht anhalten.
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
