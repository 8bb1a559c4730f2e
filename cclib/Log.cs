using System;
using System.Globalization;
using System.IO;

namespace CatChecker.Library.Log
{
    public interface ILogger
    {
        bool LoggingActive { get; set; }
        bool PrintDebugMessages { get; set; }
        bool PrintToConsole { get; set; }
        void message(string text);
        void error(string text);
    }

    public static class LoggerGlobals
    {
        // folder prefix of all log folders, ending with a separator
        public static string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LOG") + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Holds the one logger of the process; before InitializeLoggerInstance it hands out a logger
    /// without a file.
    /// </summary>
    public static class LoggerFactory
    {
        private static ILogger _instance = new LoggerImpl(null, null, null);

        public static void InitializeLoggerInstance(string file, string application, int level, string module)
        {
            _instance = new LoggerImpl(file, application, module);
        }

        public static ILogger getInstance(Type type)
        {
            return _instance;
        }
    }

    /// <summary>
    /// Appends lines (time, application/module, text) to its file: message() lines only while
    /// LoggingActive and PrintDebugMessages are on, error() lines always.
    /// </summary>
    public class LoggerImpl : ILogger
    {
        private readonly string _file;
        private readonly string _source;

        public bool LoggingActive { get; set; }
        public bool PrintDebugMessages { get; set; }
        public bool PrintToConsole { get; set; }

        public LoggerImpl(string file, string application, string module)
        {
            _file = file;
            _source = application + "/" + module;
        }

        public void message(string text)
        {
            if (LoggingActive && PrintDebugMessages)
                write("INFO  " + text);
        }

        public void error(string text)
        {
            write("ERROR " + text);
        }

        private void write(string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + _source + "] " + text;
            if (PrintToConsole)
                Console.WriteLine(line);
            if (_file != null)
                lock (this)
                    File.AppendAllText(_file, line + Environment.NewLine);
        }

        /// <summary>
        /// Deletes the files in the folder named prefix + date (in dateFormat) + extension whose
        /// date lies more than the given days back; all other files stay.
        /// </summary>
        public static void doLogRotation(DirectoryInfo di, string prefix, string extension, string dateFormat, int days)
        {
            foreach (FileInfo fi in di.GetFiles(prefix + "*" + extension))
            {
                string date = fi.Name.Substring(prefix.Length, fi.Name.Length - prefix.Length - extension.Length);
                DateTime day;
                if (DateTime.TryParseExact(date, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                    && day < DateTime.Today.AddDays(-days))
                    fi.Delete();
            }
        }
    }
}
