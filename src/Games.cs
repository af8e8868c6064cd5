using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GamingSession
{
    /// <summary>A game as the window knows it: the text it came from, how it shows and how it starts.</summary>
    internal sealed class GameRef
    {
        internal string Entry;
        // The same for every entry that points at one game, so history keeps one of them.
        internal string Key;
        internal string Label;
        internal string Sub;
        internal ImageSource Icon;
        // Set for a Steam AppID, which the engine opens.
        internal string SteamId;
        // Started through Entry itself; otherwise the window starts Exe and watches it.
        internal bool Shell;
        internal string Exe;
        internal string Args;
        internal string WorkDir;
    }

    internal static class Games
    {
        // A shortcut, an .exe or a Steam AppID becomes a game; anything else is null.
        internal static GameRef Resolve(string text)
        {
            string entry = (text ?? "").Trim();
            if (entry.Length == 0) return null;
            if (MainWindow.IsDigits(entry))
                return new GameRef { Entry = entry, Key = "steam:" + entry, Label = "Steam game " + entry, Sub = "Steam AppID", SteamId = entry };
            try
            {
                if (!File.Exists(entry)) return null;
                string full = Path.GetFullPath(entry);
                string kind = Path.GetExtension(full).ToLowerInvariant();
                GameRef game = new GameRef { Entry = entry, Label = Path.GetFileNameWithoutExtension(full), Sub = "shortcut" };
                string iconFile = full;
                if (kind == ".exe")
                {
                    game.Exe = full;
                    game.Sub = "application";
                }
                else if (kind == ".lnk")
                {
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    dynamic link = shell.CreateShortcut(full);
                    string target = link.TargetPath;
                    if (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        game.Exe = target;
                        game.Args = link.Arguments;
                        game.WorkDir = link.WorkingDirectory;
                    }
                    else
                    {
                        game.Shell = true;
                        game.Key = (target.Length > 0 ? target : full).ToLowerInvariant();
                    }
                }
                else if (kind == ".url")
                {
                    string url = null;
                    foreach (string line in File.ReadAllLines(full))
                    {
                        if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)) url = line.Substring(4).Trim();
                        else if (line.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase)) iconFile = line.Substring(9).Trim();
                    }
                    // A web link opens a browser, not a game.
                    if (string.IsNullOrEmpty(url) || url.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) return null;
                    game.Shell = true;
                    game.Key = url.ToLowerInvariant();
                }
                else return null;
                if (game.Exe != null)
                {
                    // A shortcut and the .exe it starts are one game.
                    game.Key = game.Exe.ToLowerInvariant();
                    iconFile = game.Exe;
                    // Games load their files from their own folder when the entry names none.
                    if (string.IsNullOrEmpty(game.WorkDir)) game.WorkDir = Path.GetDirectoryName(game.Exe);
                }
                game.Icon = IconOf(File.Exists(iconFile) ? iconFile : full);
                return game;
            }
            catch { return null; }
        }

        private static ImageSource IconOf(string file)
        {
            try
            {
                using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(file))
                {
                    BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    image.Freeze();
                    return image;
                }
            }
            catch { return null; }
        }
    }
}
