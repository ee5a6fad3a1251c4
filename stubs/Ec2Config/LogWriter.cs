// Stand-in for the host's logger: one line per call, to the console.
using System;

namespace Logger
{
    public class LogWriter
    {
        private static readonly LogWriter s_Instance = new LogWriter();

        public static LogWriter Instance()
        {
            return s_Instance;
        }

        public void WriteToLog(string message)
        {
            Console.WriteLine(message);
        }
    }
}
