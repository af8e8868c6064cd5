using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace GamingSession
{
    /// <summary>
    /// The window's side of GamingMode.ps1: it writes a request, starts the engine elevated and
    /// reads the answer the engine writes beside the request.
    /// </summary>
    internal static class Engine
    {
        internal static readonly string UserDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GamingSession");
        internal static readonly string RequestPath = Path.Combine(UserDir, "request.txt");
        private static readonly string ResultPath = Path.Combine(UserDir, "result.txt");
        private static readonly string ScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GamingMode.ps1");

        internal static bool HasScript() { return File.Exists(ScriptPath); }

        // Request format, one value per line: id, mode, Steam AppID or empty, then no power boost
        // and keep Discord as "1" or "0". GamingMode.ps1 reads the same order.
        internal static string WriteRequest(string mode, GameRef game, bool noPowerBoost, bool keepDiscord)
        {
            string id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(UserDir);
            File.WriteAllLines(RequestPath, new[] { id, mode, game == null ? "" : game.SteamId ?? "", noPowerBoost ? "1" : "0", keepDiscord ? "1" : "0" });
            return id;
        }

        // The answer file holds the request id, then the answer; an answer to an older request is none.
        internal static string ReadResult(string id)
        {
            try
            {
                string[] lines = File.ReadAllLines(ResultPath);
                return lines.Length > 1 && lines[0] == id ? lines[1] : null;
            }
            catch { return null; }
        }

        internal static Process Elevate(string args)
        {
            return Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ScriptPath + "\" " + args)
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        internal static bool Ready() { return Tasks("/Query /TN \"" + TaskName() + "\""); }

        internal static bool StartTask() { return Tasks("/Run /TN \"" + TaskName() + "\""); }

        // One task per user, under the name that GamingMode.ps1 --setup registers.
        private static string TaskName() { return "GamingSession-" + WindowsIdentity.GetCurrent().User.Value; }

        private static bool Tasks(string args)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false }))
                    // Capped, so a stuck task service cannot freeze the window.
                    return p.WaitForExit(10000) && p.ExitCode == 0;
            }
            catch { return false; }
        }
    }
}
