/*
 * Imports user32 ShowWindow; SW_SHOWNOACTIVATE (4) shows a window without activating it.
 */
using System;
using System.Runtime.InteropServices;

namespace g
{
    class NativeMethods
    {
        public const int SW_SHOWNOACTIVATE = 4;

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        public static extern bool ShowWindow(IntPtr handler, int nCmdShow);
    }
}
