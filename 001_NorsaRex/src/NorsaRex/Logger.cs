namespace NorsaRex
{
    /// <summary>
    /// Stub: every method returns at once and nothing is recorded.
    /// </summary>
    public static class Logger
    {
        public static string LogFilePath = "";

        public static void StartLogging()
        {
        }

        public static void Log(string a_message)
        {
        }

        public static void ShowLog()
        {
        }

        public static void ShowLogDirectory()
        {
        }


    }
}
