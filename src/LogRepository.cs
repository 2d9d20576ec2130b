/*
 * Appends one line per call to log.txt beside the executable, holding local time, message, error
 * and stack trace separated by vertical bars.
 */
using System;
using System.IO;

namespace CA_Manager
{
    public class LogRepository
    {
        public void Save(string message, string error, string stackTrace)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"),
                string.Format("{0:yyyy-MM-dd HH:mm:ss} | {1} | {2} | {3}{4}", DateTime.Now, message, error, stackTrace, Environment.NewLine));
        }
    }
}
