using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace XPExplorerTaskPane
{
    internal sealed partial class TaskPaneForm : Form
    {
        /// <summary>
        /// Field order and int sizes match the Win32 RECT, and sequential layout keeps that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TaskPaneNativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Matches the Win32 POINT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TaskPaneNativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// The layout must match the Unicode SHFILEOPSTRUCTW. fFlags is a 16-bit WORD, and
        /// fAnyOperationsAborted is a 4-byte BOOL that the shell writes back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        /// <summary>
        /// Return true to keep enumerating or false to stop. The delegate must stay referenced for
        /// the whole EnumChildWindows call.
        /// </summary>
        private delegate bool TaskPaneEnumChildProc(IntPtr child, IntPtr data);

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, TaskPaneEnumChildProc callback, IntPtr data);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out TaskPaneNativeRect rect);
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr hwnd, ref TaskPaneNativePoint point);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        /// <summary>
        /// Returns 0 on success. Any non-zero value is a shell error code.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool SHObjectProperties(IntPtr hwnd, uint objectType, string objectName, string propertyPage);
    }
}
