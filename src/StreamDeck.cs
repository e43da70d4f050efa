using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace CastCommandCompanion
{
    // Stream-Deck-Software und CastCommand-Plugin unter %APPDATA%\Elgato\StreamDeck.
    static class StreamDeck
    {
        static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elgato", "StreamDeck");
        static string Plugins => Path.Combine(Root, "Plugins");
        static string Manifest => Path.Combine(Plugins, "com.castcommand.sdPlugin", "manifest.json");

        public static bool SoftwareInstalled => Directory.Exists(Root);
        public static bool Installed => File.Exists(Manifest);

        public static string InstalledVersion
        {
            get
            {
                try { return Settings.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Manifest))["Version"] as string ?? ""; }
                catch { return ""; }
            }
        }

        // Das heruntergeladene Zip (Ordner com.castcommand.sdPlugin) ersetzt den alten Plugin-Ordner.
        public static void Install(byte[] zip)
        {
            string dir = Path.GetDirectoryName(Manifest);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            using (var z = new ZipArchive(new MemoryStream(zip)))
                z.ExtractToDirectory(Plugins);
        }
    }
}
