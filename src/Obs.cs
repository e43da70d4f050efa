using System;
using System.Collections.Generic;
using System.IO;

namespace CastCommandCompanion
{
    // Zugang zum WebSocket-Server von OBS 28+ (aus dessen config.json).
    class Obs
    {
        public bool Enabled, AuthRequired;
        public int Port;
        public string Password = "";

        // null, wo OBS keine WebSocket-Einstellungen hat (nicht installiert, zu alt oder Datei unlesbar).
        public static Obs Read()
        {
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio", "plugin_config", "obs-websocket", "config.json");
            try
            {
                if (!File.Exists(f))
                    return null;
                var d = Settings.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                return new Obs
                {
                    Enabled = true.Equals(d["server_enabled"]),
                    Port = Convert.ToInt32(d["server_port"]),
                    AuthRequired = true.Equals(d["auth_required"]),
                    Password = d["server_password"] as string ?? ""
                };
            }
            catch { return null; }
        }
    }
}
