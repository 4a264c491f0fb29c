using System;
using System.Runtime.InteropServices;

namespace ZentaTro
{
    /// <summary>
    /// The user32 call Program uses to show another instance's window; Windows only.
    /// </summary>
    internal static class UnmanagedMethods
    {
        public enum ShowWindowCommand
        {
            Normal = 1
        }

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommand nCmdShow);
    }
}
