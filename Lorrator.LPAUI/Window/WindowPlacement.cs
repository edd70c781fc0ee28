/*
 * Turns a window's Win32 placement (position, normal size and show state) into XML text and back.
 * GetPlacement reads it with GetWindowPlacement and serialises the struct with the shared
 * XmlSerializer. SetPlacement parses that text, fixes the fields Win32 checks, and applies it with
 * SetWindowPlacement. So the output of GetPlacement is the expected input of SetPlacement, and an
 * empty string from one is a no-op in the other.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using System.Xml.Serialization;

namespace Lorrator.LPAUI.Window
{
    /// <summary>
    /// Saves and restores a window's position, size and state as text, through the Win32
    /// GetWindowPlacement and SetWindowPlacement calls. A window restored minimised comes back
    /// as normal.
    /// </summary>
    public static class WindowPlacement
    {
        /// <summary>
        /// Sequential layout keeps the field order that the Win32 structures expect when
        /// marshalled.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public POINT minPosition;
            public POINT maxPosition;
            public RECT normalPosition;
        }

        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// Built once and shared by both directions, so the XML shape always matches what
        /// SetPlacement parses.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

        /// <summary>
        /// An empty or unreadable placement leaves the window where it is.
        /// </summary>
        public static void SetPlacement(System.Windows.Window window, string placementXml)
        {
            if (string.IsNullOrEmpty(placementXml))
            {
                return;
            }
            try
            {
                WINDOWPLACEMENT placement;
                using (var reader = new StringReader(placementXml))
                {
                    // Malformed XML makes Deserialize throw InvalidOperationException, which the
                    // catch below absorbs.
                    placement = (WINDOWPLACEMENT)serializer.Deserialize(reader);
                }
                // The length is set from the struct size rather than taken from the text, since
                // SetWindowPlacement needs it to match.
                placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
                placement.flags = 0;
                // Example: a saved showCmd of 2 (minimised) becomes 1 (normal), while any other
                // value, such as maximised, is kept.
                placement.showCmd = (placement.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : placement.showCmd);
                SetWindowPlacement(new WindowInteropHelper(window).Handle, ref placement);
            }
            catch (InvalidOperationException)
            {
                // A placement that does not parse is ignored.
            }
        }

        /// <summary>
        /// Empty when the window has no handle yet.
        /// </summary>
        public static string GetPlacement(System.Windows.Window window)
        {
            WINDOWPLACEMENT placement;
            // A failed call, as with a window that has no handle yet, gives an empty string that
            // SetPlacement skips.
            if (!GetWindowPlacement(new WindowInteropHelper(window).Handle, out placement))
            {
                return string.Empty;
            }
            using (var writer = new StringWriter(new StringBuilder()))
            {
                serializer.Serialize(writer, placement);
                return writer.ToString();
            }
        }
    }
}
