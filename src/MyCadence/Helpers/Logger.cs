/*
 * Keeps one shared, timestamped log that grows only while DebugMode is true. Init copies the
 * stored debug setting and empties the log. SendEmail puts the whole text into the body of a
 * support email. Every access to the buffer holds its lock, so lines from several threads are not
 * interleaved mid-append.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace MyCadence.Helpers
{
    // The support log: connection steps kept while debug mode or diagnostics are on.
    public static class Logger
    {
        static readonly StringBuilder log = new StringBuilder();

        public static bool DebugMode { get; set; }

        public static void Init()
        {
            DebugMode = Settings.DebugMode;
            lock (log)
                log.Clear();
        }

        public static void AppendLine(string line)
        {
            // Before Init runs, DebugMode is false, so early lines are dropped.
            if (!DebugMode)
                return;

            lock (log)
                log.AppendLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
        }

        public static Task SendEmail()
        {
            lock (log)
            {
                return Email.ComposeAsync(new EmailMessage
                {
                    Subject = "My Cadence Support",
                    Body = log.ToString(),
                    To = new List<string> { "support@refractored.com" }
                });
            }
        }
    }
}
