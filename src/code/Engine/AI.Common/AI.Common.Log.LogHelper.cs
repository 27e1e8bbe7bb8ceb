using System;

namespace AI.Common.Log
{
    /// <summary>
    /// Writes the library's log lines to the standard error stream.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Writes an error entry: a time-stamped first line, the other lines indented below it.
        /// </summary>
        public static void ErrorLog(string[] messages)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [ERROR] "
                + string.Join(Environment.NewLine + "    ", messages));
        }
    }
}
