// Stand-in für CastCommand (Streaming-Programm am Haupt-PC), das hier nicht zu haben ist: spricht mit
// dem Companion wie in ../shared/design.md, nur über 127.0.0.1; Schlüssel liegen nur im Speicher.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CastCommand
{
    static class Program
    {
        static void Main(string[] args)
        {
            var s = new Server();
            for (int i = 0; i + 1 < args.Length; i += 2)
                switch (args[i])
                {
                    case "--port": s.UdpPort = int.Parse(args[i + 1]); break;
                    case "--http": s.HttpPort = int.Parse(args[i + 1]); break;
                    case "--accent": s.Accent = args[i + 1]; break;
                    case "--deck": s.Deck = args[i + 1]; break;
                    case "--update": s.Update = Path.GetFullPath(args[i + 1]); break;
                }
            s.Start();
            Console.WriteLine("CastCommand-Stand-in: HTTP auf 127.0.0.1:" + s.HttpPort + ", sendet an UDP-Port " + s.UdpPort + ". Enter lässt die älteste Kopplungsanfrage zu.");
            while (true)
            {
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
                if (!s.Admit())
                    Console.WriteLine("Keine Kopplungsanfrage wartet.");
            }
        }
    }

    // Der bedienende Teil; Tests starten ihn im eigenen Prozess und lassen mit Admit() zu.
    public class Server
    {
        public int UdpPort = 48620, HttpPort = 48621;
        public string Accent = "#2E9BFF", Deck = "1.0.0";
        public string Update;           // angebotene Companion-exe, null = keine
        public string LastReport;
        readonly List<string> waiting = new List<string>();                                 // warten auf „Zulassen“
        readonly Dictionary<string, string> admitted = new Dictionary<string, string>();    // zugelassen, Schlüssel noch nicht abgeholt
        readonly Dictionary<string, string> keys = new Dictionary<string, string>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        HttpListener listener;
        Timer announce;

        const string CameraPage = @"<!doctype html><meta charset=""utf-8""><title>Kameras</title><script>
(async () => {
  const names = (new URLSearchParams(location.search).get('devices') || '').split(',').filter(n => n);
  const media = navigator.mediaDevices;
  let streams = [await media.getUserMedia({ video: true })];
  if (names.length) {
    const chosen = (await media.enumerateDevices()).filter(d => d.kind == 'videoinput' && names.includes(d.label));
    streams[0].getTracks().forEach(t => t.stop());
    streams = await Promise.all(chosen.map(d => media.getUserMedia({ video: { deviceId: { exact: d.deviceId } } })));
  }
  chrome.webview.postMessage('kameras:' + streams.length);
})().catch(() => chrome.webview.postMessage('kameras:0'));
</script>";

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            var udp = new UdpClient();
            byte[] msg = Encoding.UTF8.GetBytes("CastCommand " + HttpPort);
            announce = new Timer(_ => udp.Send(msg, msg.Length, "127.0.0.1", UdpPort), null, 0, 2000);
        }

        public void Stop()
        {
            announce.Dispose();
            listener.Close();
        }

        // „Zulassen“ für die älteste wartende Anfrage.
        public bool Admit()
        {
            lock (waiting)
            {
                if (waiting.Count == 0)
                    return false;
                admitted[waiting[0]] = Guid.NewGuid().ToString("N");
                Console.WriteLine("Zugelassen: " + waiting[0]);
                waiting.RemoveAt(0);
                return true;
            }
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch { return; }
                try { Answer(c); }
                catch (Exception ex) { Console.WriteLine("Fehler: " + ex.Message); c.Response.StatusCode = 500; }
                c.Response.Close();
            }
        }

        bool Known(string id, string key)
        {
            lock (waiting)
                return keys.TryGetValue(id ?? "", out string k) && k == key;
        }

        void Answer(HttpListenerContext c)
        {
            var q = c.Request.QueryString;
            string id = q["id"] ?? "";
            switch (c.Request.Url.AbsolutePath)
            {
                case "/companion/pair":
                    string key;
                    lock (waiting)
                    {
                        // Eine neue Anfrage nach dem Abholen ist eine neue Kopplung: alter Schlüssel weg, wieder warten.
                        if (admitted.TryGetValue(id, out key))
                        {
                            admitted.Remove(id);
                            keys[id] = key;
                        }
                        else
                        {
                            key = "";
                            keys.Remove(id);
                            if (!waiting.Contains(id))
                            {
                                waiting.Add(id);
                                Console.WriteLine("Kopplungsanfrage von „" + q["name"] + "“ (" + id + ") – Enter lässt sie zu.");
                            }
                        }
                    }
                    Send(c, "application/json", json.Serialize(new { key }));
                    break;
                case "/companion/report":
                    string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var r = json.Deserialize<Dictionary<string, object>>(body);
                    if (!Known(r["id"] as string, r["key"] as string))
                    {
                        Console.WriteLine("Meldung mit unbekanntem Schlüssel abgelehnt");
                        c.Response.StatusCode = 403;
                        return;
                    }
                    LastReport = body;
                    Console.WriteLine("Meldung: " + body);
                    Send(c, "application/json", json.Serialize(new { accent = Accent, deck = Deck }));
                    break;
                case "/companion/camera" when Known(id, q["key"]):
                    Send(c, "text/html; charset=utf-8", CameraPage);
                    break;
                case "/companion/streamdeck":
                    var zip = new MemoryStream();
                    using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    using (var w = new StreamWriter(z.CreateEntry("com.castcommand.sdPlugin/manifest.json").Open()))
                        w.Write(json.Serialize(new { Name = "CastCommand", Version = Deck }));
                    Send(c, "application/zip", zip.ToArray());
                    break;
                case "/companion/version" when Update != null:
                    Send(c, "text/plain", AssemblyName.GetAssemblyName(Update).Version.ToString());
                    break;
                case "/companion/download" when Update != null:
                    Send(c, "application/octet-stream", File.ReadAllBytes(Update));
                    break;
                default:
                    c.Response.StatusCode = 404;
                    break;
            }
        }

        static void Send(HttpListenerContext c, string type, string text) => Send(c, type, Encoding.UTF8.GetBytes(text));

        static void Send(HttpListenerContext c, string type, byte[] data)
        {
            c.Response.ContentType = type;
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
