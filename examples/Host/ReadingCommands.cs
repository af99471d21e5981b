// The host's commands for text reading and speech: TextMeshPro's SetText and SetCharArray, as
// the game calls them, and frames in real time for a speech server that runs beside the host.
using System;
using System.Diagnostics;
using System.Threading;
using TMPro;
using UnityEngine;

namespace Host
{
    internal static class ReadingCommands
    {
        // Runs one of these commands; false when the verb is none of them.
        internal static bool Run(string verb, string path, string value)
        {
            switch (verb)
            {
                case "settext": Tmp(path).SetText(value); return true;
                case "setchars": Tmp(path).SetCharArray(value.ToCharArray()); return true;
                case "sleep": Sleep(float.Parse(path, System.Globalization.CultureInfo.InvariantCulture)); return true;
                default: return false;
            }
        }

        // The TextMeshPro text at the path, made as the text command makes it.
        private static TMP_Text Tmp(string path)
        {
            return (TMP_Text)Program.EnsureComponent(path, typeof(TextMeshProUGUI));
        }

        // Frames at 60 a second of real time, for that many seconds.
        private static void Sleep(float seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (int i = 0; i < Math.Round(seconds / Engine.FrameSeconds); i++)
            {
                Engine.Step();
                int ahead = (int)((i + 1) * Engine.FrameSeconds * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }
    }
}
