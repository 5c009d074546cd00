/*
 * Imports the Win32 SendMessage function from user32.dll for sending a message to a window handle.
 */
using System;
using System.Runtime.InteropServices;

namespace RenneBex.encrypt
{
    public static class NativeMethod
    {
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
    }
}
