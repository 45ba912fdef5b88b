/*
 * Lists window names by opening a connection to the display chosen by DISPLAY, walking the whole
 * window tree from the root depth first and closing the connection again. Every call to Titles
 * opens a fresh connection, so nothing is shared between calls. WaitFor polls Titles every 200 ms
 * until the exact title shows up or the time runs out. When no display can be opened the list is
 * empty, so WaitFor simply returns false at its deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Galrinor.Tests {
    // Reads the titles of the windows on the X display (Xvfb) that the programs under test open.
    internal static class X11Windows {
        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        public static bool WaitFor(string title, int milliseconds = 20000) {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds) {
                // Matches the whole title exactly and with case.
                if (Titles().Contains(title)) return true;
                Thread.Sleep(200);
            }
            return false;
        }

        public static List<string> Titles() {
            var titles = new List<string>();
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return titles;
            try { Collect(display, XDefaultRootWindow(display), titles); } finally { XCloseDisplay(display); }
            return titles;
        }

        private static void Collect(IntPtr display, IntPtr window, List<string> titles) {
            IntPtr name;
            // XFetchName returns nonzero on success, but the name can still be null for an unnamed
            // window; the string is copied before XFree releases it.
            if (XFetchName(display, window, out name) != 0 && name != IntPtr.Zero) {
                titles.Add(Marshal.PtrToStringAnsi(name));
                XFree(name);
            }
            IntPtr root, parent, children;
            uint count;
            if (XQueryTree(display, window, out root, out parent, out children, out count) == 0) return;
            // children is an array of count window IDs, each pointer-sized, read at offset index *
            // IntPtr.Size; each child's subtree is fully walked before the next child.
            for (int index = 0; index < count; index++) Collect(display, Marshal.ReadIntPtr(children, index * IntPtr.Size), titles);
            // Freed only after all children have been visited; the pointer is null when a window
            // has no children.
            if (children != IntPtr.Zero) XFree(children);
        }
    }
}
