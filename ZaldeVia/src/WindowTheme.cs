/*
 * Asks the window manager to draw a window's title bar dark or light, and records each call's
 * result for later diagnostics. The result fields are shared by all windows and hold whatever the
 * most recent Apply call returned.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace ZaldeVia
{
    // Applies the Windows/DWM dark title-bar hint. Failure is harmless on
    // unsupported builds.
    static class WindowTheme
    {
        static int darkResult;
        static int captionResult;
        static int textResult;
        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

        public static void Apply(Window window)
        {
            // Defaults to the dark variant.
            Apply(window, true);
        }

        public static void Apply(Window window, bool dark)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            // The handle is zero before the native window exists, and then nothing is applied or
            // recorded.
            if (hwnd == IntPtr.Zero) return;
            try
            {
                int enabled = dark ? 1 : 0;
                // Attribute 20 is tried first; 19 is tried only if 20 returns a nonzero result,
                // and its result replaces the first.
                darkResult = DwmSetWindowAttribute(hwnd, 20, ref enabled, sizeof(int));
                if (darkResult != 0)
                    darkResult = DwmSetWindowAttribute(hwnd, 19, ref enabled, sizeof(int));

                int caption = dark ? 0x1F1B19 : 0xF8F7F6;
                int text = dark ? 0xECEAE9 : 0x242220;
                // The caption and text colour calls are made whatever the dark-mode result was,
                // and each result is stored separately.
                captionResult = DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(int));
                textResult = DwmSetWindowAttribute(hwnd, 36, ref text, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Reports the stored set results and reads back attribute 20 from the window, printing the
        /// call result and the value in hex. Unlike Apply, it does not check for a zero handle or
        /// catch loader exceptions.
        /// </summary>
        public static string Diagnostics(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            StringBuilder text = new StringBuilder();
            text.AppendLine("DWM set results: dark=" + darkResult + ", caption=" + captionResult + ", text=" + textResult);
            foreach (int attribute in new[] { 20 })
            {
                int value;
                int result = DwmGetWindowAttribute(hwnd, attribute, out value, sizeof(int));
                text.AppendLine("DWM attribute " + attribute + ": result=" + result + ", value=0x" + value.ToString("X8"));
            }
            return text.ToString();
        }
    }
}
