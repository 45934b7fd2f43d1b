// Stand-in for the DiscordConnector plug-in: its file logger, which appends each line to the log
// file asynchronously.
using System;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace DiscordConnector.Common
{
    public static class VdcLogger
    {
        public static string s_logFilePath;
        public static ManualLogSource s_logger;

        public static async Task LogToFileAsync(string severity, string message)
        {
            using (StreamWriter stream = new StreamWriter(s_logFilePath, true))
                await stream.WriteLineAsync($"{DateTime.Now} [{severity}]: {message}");
        }
    }
}
