/*
 * Appends timestamped lines to one log file per day under the BepInEx root, and does nothing while
 * the ServerCommandLog setting is off or not yet bound. Write failures are caught, so logging
 * never interrupts a command.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;

namespace TraderContracts.Network
{
    /// <summary>
    /// The server's record of admin commands, one file per day under the BepInEx folder. Written
    /// only while ServerCommandLog is on.
    /// </summary>
    internal static class CommandLogFile
    {
        public const string FolderName = "TraderContracts";

        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Set by a failed write and cleared by the next successful one, so a lasting failure warns
        /// once instead of on every command.
        /// </summary>
        private static bool _warned;

        public static string Folder => Path.Combine(Paths.BepInExRootPath, FolderName);

        public static void Append(string line)
        {
            if (PluginConfig.ServerCommandLog == null || !PluginConfig.ServerCommandLog.Value)
            {
                return;
            }

            try
            {
                // Created on every call in case the folder was removed; local time sets both the
                // file name and the line stamp, so lines written after midnight go to the next
                // day's file.
                Directory.CreateDirectory(Folder);

                DateTime now = DateTime.Now;
                string path = Path.Combine(Folder, $"commands-{now:yyyy-MM-dd}.log");
                File.AppendAllText(path, $"{now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}", Utf8NoBom);

                _warned = false;
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Log.Warning("Could not write the command log: " + e.Message);
                }
            }
        }
    }
}
