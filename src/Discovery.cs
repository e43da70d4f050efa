using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CastCommandCompanion
{
    // Findet CastCommand im Heimnetz: CastCommand sendet alle 2 s „CastCommand <HTTP-Port>“ an Port.
    static class Discovery
    {
        public static int Port = 48620;
        static UdpClient udp;

        // Liest, was seit dem letzten Aufruf angekommen ist: Host ("http://adresse:port") oder null.
        public static string Poll()
        {
            if (udp == null)
                udp = new UdpClient(Port);
            string host = null;
            while (udp.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                string[] m = Encoding.UTF8.GetString(udp.Receive(ref from)).Split(' ');
                if (m.Length == 2 && m[0] == "CastCommand" && int.TryParse(m[1], out int port))
                    host = "http://" + from.Address + ":" + port;
            }
            if (host != null)
                Stop();
            return host;
        }

        public static void Stop()
        {
            udp?.Close();
            udp = null;
        }

        // Eigene Adresse auf dem Weg zu host: lokale Adresse eines dorthin verbundenen UDP-Sockets (es wird nichts gesendet).
        public static string OwnIpFor(string host)
        {
            try
            {
                var u = new Uri(host);
                using (var s = new UdpClient())
                {
                    s.Connect(u.Host, u.Port);
                    return ((IPEndPoint)s.Client.LocalEndPoint).Address.ToString();
                }
            }
            catch { return ""; }
        }
    }
}
