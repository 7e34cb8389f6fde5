using System;

namespace Dravodor.DatabaseConverter
{
    /// <summary>
    /// Обеспечивает запись в журнал.
    /// </summary>
    class Logger : ILogger
    {
        public Logger()
        {
        }

        #region Implementing ILogger

        /// <summary>
        /// The message is discarded; nothing is written anywhere.
        /// </summary>
        public void Log(string msg)
        {
        }

        /// <summary>
        /// Formats a file and function name into a Russian message and passes it to Log, so it is
        /// discarded too.
        /// </summary>
        public void Log(string fileName, string functionName)
        {
            this.Log(string.Format("Обработка файла '{0}' в функции {1}", fileName, functionName));
        }

        #endregion

        #region Implementing IDisposable

        /// <summary>
        /// Holds no resources; present only to satisfy ILogger.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
