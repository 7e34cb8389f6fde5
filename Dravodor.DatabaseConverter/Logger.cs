/*
 * Writes timestamped lines to a log file created when the logger is built. The file sits in the
 * Dravodor-On-Line temp folder and its name carries the start time to the second, so each run
 * normally gets its own file. Dispose releases the writer.
 */
using System;
using Dravodor.TemplateLibrary;
using Dravodor.TemplateLibrary.IO;
using System.IO;

namespace Dravodor.DatabaseConverter
{
    class Logger : Disposable, ILogger
    {
        private StreamWriter _Log;

        public Logger()
        {
            string logDir = TempFolder.GetOrgTempFolder("Dravodor-On-Line");
            // Two loggers created in the same second get the same name, and File.CreateText then
            // overwrites the earlier file.
            string logFileName = string.Format("DatabaseConverter.{0:yyyy.MM.dd_HH.mm.ss}.log", DateTime.Now);
            string logPath = Path.Combine(logDir, logFileName);
            _Log = File.CreateText(logPath);
            // Each line goes straight to disk, so the log keeps what was written even if the
            // process ends without Dispose.
            _Log.AutoFlush = true;
        }

        public void Log(string msg)
        {
            string prefix = string.Format("[{0:yyyy.MM.dd HH.mm.ss}] ", DateTime.Now);
            _Log.WriteLine(prefix + msg);
        }

        /// <summary>
        /// Formats a file and function name into a Russian message and passes it to Log.
        /// </summary>
        public void Log(string fileName, string functionName)
        {
            this.Log(string.Format("Обработка файла '{0}' в функции {1}", fileName, functionName));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                TryDisposeAndClear(ref _Log);
            }
            base.Dispose(disposing);
        }
    }
}
