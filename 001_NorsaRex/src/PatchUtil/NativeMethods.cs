/*
 * Declares a P/Invoke entry to shell32's SHGetKnownFolderPath, which returns a known folder's path
 * as an unmanaged string pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace PatchUtil {

  internal class NativeMethods {
    [DllImport("shell32.dll")]
    public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)]Guid rfid, uint dwFlags, IntPtr hToken ,
                                                  out IntPtr pszPath);
  }
} // namespace PatchUtil
