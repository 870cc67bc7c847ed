using System.Runtime.InteropServices;

namespace PatchBotNS
{
    class NativeMethods
    {
        /// <summary>
        /// Receives the console control event (2 close, 5 logoff, 6 shutdown). Returning false
        /// passes the event on to the next handler.
        /// </summary>
        public delegate bool ConsoleEventDelegate( int eventType );

        /// <summary>
        /// Adds (add true) or removes the handler from the process's list of console control
        /// handlers. Returns false on failure.
        /// </summary>
        [DllImport( "kernel32.dll", SetLastError = true )]
        public static extern bool SetConsoleCtrlHandler( ConsoleEventDelegate callback, bool add );
    }
}
