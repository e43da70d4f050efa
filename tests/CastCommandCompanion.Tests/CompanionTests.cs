using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CastCommandCompanion.Tests
{
    // Jeder Test beginnt mit leerem ApplicationData in einem Temp-Ordner (unter Mono XDG_CONFIG_HOME), nie dem des Benutzers.
    public class CompanionTests : IDisposable
    {
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "cccompanion-test-" + Guid.NewGuid().ToString("N"));
        readonly List<CompanionContext> apps = new List<CompanionContext>();
        CastCommand.Server server;

        static CompanionTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        }

        public CompanionTests()
        {
            if (Directory.Exists(AppData))
                Directory.Delete(AppData, true);
            Directory.CreateDirectory(AppData);
            Discovery.Port = FreePort();
        }

        public void Dispose()
        {
            apps.ForEach(a => a.QuitApp());
            server?.Stop();
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Wie im Programm: WinForms-Synchronisation, Timer und Fortsetzungen laufen, solange Wait Nachrichten pumpt.
        CompanionContext StartApp()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var app = new CompanionContext(true);
            apps.Add(app);
            return app;
        }

        static void Wait(Func<bool> ok)
        {
            for (var end = DateTime.Now.AddSeconds(20); !ok(); Thread.Sleep(20))
            {
                Assert.True(DateTime.Now < end, "Zeit abgelaufen");
                Application.DoEvents();
            }
        }

        static string Run(Task t)
        {
            Wait(() => t.IsCompleted);
            return (t as Task<string>)?.Result;
        }

        void Serve(int http)
        {
            server = new CastCommand.Server { UdpPort = Discovery.Port, HttpPort = http, Accent = "#12AB34", Deck = "1.2.3" };
            server.Start();
        }

        // Nur ein Companion je Test: zwei teilen sich die Einstellungen (dieselbe Id) und nähmen sich die Zulassung weg.
        CompanionContext Connect(CompanionContext app = null)
        {
            Serve(FreePort());
            app = app ?? StartApp();
            Wait(() => server.Admit());
            Wait(() => app.Connected);
            return app;
        }

        static void WriteObs(bool on, bool auth)
        {
            string dir = Path.Combine(AppData, "obs-studio", "plugin_config", "obs-websocket");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.json"), "{\"server_enabled\":" + (on ? "true" : "false") + ",\"server_port\":4460,\"auth_required\":" + (auth ? "true" : "false") + ",\"server_password\":\"geheim\"}");
        }

        [Fact]
        public void SettingsComeBackAndCorruptFileGivesDefaults()
        {
            var s = Settings.Load();
            s.Name = "Regie-PC";
            s.AutoUpdate = false;
            s.Save();
            var loaded = Settings.Load();
            Assert.Equal("Regie-PC", loaded.Name);
            Assert.False(loaded.AutoUpdate);
            File.WriteAllText(Path.Combine(AppData, "CastCommandCompanion", "einstellungen.json"), "{kaputt");
            loaded = Settings.Load();
            Assert.Equal("", loaded.Name);
            Assert.True(loaded.AutoUpdate);
        }

        [Fact]
        public void AutostartOnThenOff()
        {
            Autostart.Set(true);
            Assert.True(Autostart.IsOn);
            Autostart.Set(false);
            Assert.False(Autostart.IsOn);
        }

        [Fact]
        public void FindsWaitsForZulassenReportsAndPairsAgainAfterRestart()
        {
            WriteObs(true, true);
            int http = FreePort();
            Serve(http);
            var app = StartApp();
            Wait(() => app.Cfg.Host != "" && app.Status.Contains("Zulassen"));
            Assert.False(app.Connected);
            Wait(() => server.Admit());
            Wait(() => app.Connected);
            Assert.Contains("\"name\":\"" + Environment.MachineName + "\"", server.LastReport);
            Assert.Contains("\"obs\":{\"port\":4460,\"auth\":true,\"password\":\"geheim\"}", server.LastReport);
            Assert.Equal("#12AB34", app.Cfg.UiAccent);

            // Neu gestartet kennt der Stand-in den Schlüssel nicht mehr: die nächste Meldung führt zu neuer Zulassung.
            server.Stop();
            Serve(http);
            app.SetCamera(true);
            Wait(() => server.Admit());
            Wait(() => app.Connected);
        }

        [Fact]
        public void StatusLinesDoNotHideEachOther()
        {
            using (var f = new InfoForm(StartApp()))
            {
                var rows = f.Controls.Cast<Control>().Where(c => c.Left == 20 && c.Width == 520).OrderBy(c => c.Top).ToList();
                for (int i = 1; i < rows.Count; i++)
                    Assert.True(rows[i - 1].Bottom <= rows[i].Top, "Zeile " + i + " verdeckt");
            }
        }

        [Fact]
        public void ObsReadServerOnOffAndNoFile()
        {
            Assert.Null(Obs.Read());
            WriteObs(true, true);
            var o = Obs.Read();
            Assert.True(o.Enabled && o.AuthRequired);
            Assert.Equal(4460, o.Port);
            Assert.Equal("geheim", o.Password);
            WriteObs(false, false);
            o = Obs.Read();
            Assert.False(o.Enabled || o.AuthRequired);
        }

        [Fact]
        public void CameraChoiceSurvivesRestartAndEmptyChoiceIsEmpty()
        {
            StartApp().SetCamDevices(new[] { "Cam A", "Cam B" });
            Assert.Equal(new[] { "Cam A", "Cam B" }, StartApp().CamDeviceList);
            StartApp().SetCamDevices(new string[0]);
            Assert.Empty(StartApp().CamDeviceList);
        }

        [Fact]
        public void StreamDeckPluginOnlyWithSoftwareAndKeptCurrent()
        {
            var app = Connect();
            Run(app.StreamDeckAsync(true));
            Assert.False(StreamDeck.Installed);
            Directory.CreateDirectory(Path.Combine(AppData, "Elgato", "StreamDeck"));
            Run(app.StreamDeckAsync(true));
            Assert.Equal("1.2.3", StreamDeck.InstalledVersion);
            // Bietet CastCommand eine andere Version an, holt die nächste Meldung sie von selbst.
            server.Deck = "1.3.0";
            app.SetCamera(true);
            Wait(() => StreamDeck.InstalledVersion == "1.3.0");
        }

        [Fact]
        public void UpdateCheckSaysWhyAndLeavesCurrentExeAlone()
        {
            var app = StartApp();
            Assert.Contains("nicht verbunden", Run(app.UpdateNowAsync()));
            Connect(app);
            Assert.StartsWith("Update-Suche fehlgeschlagen:", Run(app.UpdateNowAsync()));
            server.Update = typeof(CompanionContext).Assembly.Location;
            Assert.StartsWith("Aktuell", Run(app.UpdateNowAsync()));
            Assert.False(File.Exists(Application.ExecutablePath + ".alt"));
        }

        [Fact]
        public void ReplaceLeavesNewBytesAndOldAsAlt()
        {
            string exe = Path.Combine(AppData, "Companion.exe");
            File.WriteAllText(exe, "laufend");
            File.WriteAllText(exe + ".alt", "vorige");
            Updater.Replace(exe, new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(exe));
            Assert.Equal("laufend", File.ReadAllText(exe + ".alt"));
            Assert.False(File.Exists(exe + ".neu"));
        }
    }
}
