using Microsoft.Win32;
using System.Windows.Forms;

namespace CastCommandCompanion
{
    // „Mit Windows starten“: Eintrag unter HKCU\…\Run, startet den Companion im Tray.
    static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "CastCommand Companion";

        public static bool IsOn
        {
            get { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k?.GetValue(Name) != null; }
        }

        public static void Set(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on)
                    k.SetValue(Name, "\"" + Application.ExecutablePath + "\" --tray");
                else
                    k.DeleteValue(Name, false);
            }
            Log.Write("Autostart " + (on ? "an" : "aus"));
        }
    }
}
