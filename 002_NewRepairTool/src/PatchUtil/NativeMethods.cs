/*
 * Declares the shell32 call that turns a known folder's GUID into its path.
 */
using System;
using System.Runtime.InteropServices;

namespace PatchUtil
{
    class NativeMethods
    {
        [DllImport( "shell32.dll" )]
        public static extern int SHGetKnownFolderPath(
            [MarshalAs( UnmanagedType.LPStruct )] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath );
    }
}
