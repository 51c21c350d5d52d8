using System;
using System.IO;
using System.Reflection;

namespace MelsaVex.Helper.Logger
{
    /// <summary>
    /// Process-wide logger; each call appends one line to MelsaVex.log beside the assembly.
    /// </summary>
    public class ISBNHULogger
    {
        private static readonly object lockThis = new object();
        private static ISBNHULogger logger;
        private readonly string fileName;

        private ISBNHULogger()
        {
            fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MelsaVex.log");
        }

        public static ISBNHULogger GetLogger()
        {
            lock (lockThis)
            {
                if (logger == null)
                {
                    logger = new ISBNHULogger();
                }
            }
            return logger;
        }

        /// <summary>
        /// A failure to write is swallowed, so logging never breaks the caller.
        /// </summary>
        public void Log(ISBNHULogLevel level, string source, string format, params object[] args)
        {
            try
            {
                string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, level, source, String.Format(format, args));
                lock (lockThis)
                {
                    File.AppendAllText(fileName, line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
