/*
 * Places a program's newly opened window at a saved screen rectangle through Win32 calls. A caller
 * takes Snapshot of the visible top-level windows before starting the program. PlaceNewWindow then
 * polls until a window missing from that snapshot appears, and moves it. CaptureBounds reads a
 * window's current rectangle into a CapturedWindowPlacement, and IsUsable checks such a placement
 * before it is kept. TopLevelWindows does the enumeration for all of them and matches windows to
 * processes by process name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using StarLauncher.Models;

namespace StarLauncher.Services
{
    /// <summary>Finds a program's newly opened top-level window and moves it to a captured placement (Win32).</summary>
    public sealed class WindowPlacementService
    {
        /// <summary>
        /// Smallest captured size IsUsable accepts, in pixels; a placement 199 wide or 149 high is
        /// refused.
        /// </summary>
        private const int MinimumWidth = 200;
        private const int MinimumHeight = 150;
        private const int SwRestore = 9;

        private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

        /// <summary>
        /// Sequential layout makes the four ints match the native rectangle GetWindowRect fills
        /// with the screen coordinates of the edges, so width is Right − Left and height is Bottom
        /// − Top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll")] internal static extern bool IsIconic(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr handle);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr handle, int command);
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr handle, out Rect rect);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr handle, uint command);

        /// <summary>The visible top-level windows of a process, or of every process when the name is empty.</summary>
        public HashSet<IntPtr> Snapshot(string processName)
        {
            return new HashSet<IntPtr>(TopLevelWindows(processName, true));
        }

        /// <summary>
        /// Polls every 250 ms until the deadline for the first matching window not in snapshot,
        /// restores it if needed and moves it. Returns MoveWindow's result, or false when placement
        /// is null or no new window appears in time. A null snapshot treats every visible window as
        /// new, and seconds of zero or less never enter the loop. Only the first new window in
        /// enumeration order is moved.
        /// </summary>
        public bool PlaceNewWindow(string processName, HashSet<IntPtr> snapshot, CapturedWindowPlacement placement, int seconds)
        {
            if (placement == null) return false;
            var known = snapshot ?? new HashSet<IntPtr>();
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                var window = TopLevelWindows(processName, true).FirstOrDefault(handle => !known.Contains(handle));
                if (window != IntPtr.Zero)
                {
                    // Brings a minimized or maximized window back to its normal state first, so
                    // the captured size is applied to that state.
                    if (IsIconic(window) || IsZoomed(window)) ShowWindow(window, SwRestore);
                    return MoveWindow(window, placement.Left, placement.Top, placement.Width, placement.Height, true);
                }
                // Blocks the calling thread between polls, so the wait can run past the deadline
                // by up to one sleep.
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Returns the window's outer rectangle as position plus size; edges 100, 50, 900, 650 give
        /// Width 800 and Height 600. Returns null for a zero handle or when the call fails.
        /// </summary>
        public CapturedWindowPlacement CaptureBounds(IntPtr handle)
        {
            Rect rect;
            if (handle == IntPtr.Zero || !GetWindowRect(handle, out rect)) return null;
            return new CapturedWindowPlacement { Left = rect.Left, Top = rect.Top, Width = rect.Right - rect.Left, Height = rect.Bottom - rect.Top };
        }

        /// <summary>
        /// Checks in order that a placement was captured, that it has at least the minimum size,
        /// and that it overlaps some screen. reason holds the first failure's message and stays
        /// empty when the placement passes.
        /// </summary>
        public bool IsUsable(CapturedWindowPlacement placement, out string reason)
        {
            reason = string.Empty;
            if (placement == null)
            {
                reason = "No window position was captured.";
                return false;
            }
            if (placement.Width < MinimumWidth || placement.Height < MinimumHeight)
            {
                reason = "The window is too small to use. Make it at least " + MinimumWidth + " × " + MinimumHeight + " pixels.";
                return false;
            }
            var bounds = new System.Drawing.Rectangle(placement.Left, placement.Top, placement.Width, placement.Height);
            // Any overlap with a screen's bounds passes, so a window mostly off screen is
            // accepted. One lying wholly left of every monitor is refused, e.g. Left −5000 and
            // Width 800 with a single screen starting at 0.
            if (!System.Windows.Forms.Screen.AllScreens.Any(screen => screen.Bounds.IntersectsWith(bounds)))
            {
                reason = "The window is not on any screen. Move it onto a screen, then capture again.";
                return false;
            }
            return true;
        }

        /// <summary>The window's width times its height; 0 when it has no size.</summary>
        internal static long Area(IntPtr handle)
        {
            Rect rect;
            // The product is taken in long so large int sides cannot overflow; 50000 × 50000
            // already exceeds int range. Math.Max turns a negative product into 0, and a failed
            // call also yields 0.
            return GetWindowRect(handle, out rect) ? Math.Max(0L, (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top)) : 0;
        }

        /// <summary>The top-level, unowned windows of a process (of every process when the name is empty), visible ones only or all.</summary>
        internal static List<IntPtr> TopLevelWindows(string processName, bool visibleOnly)
        {
            // Process names cached by id for this call only, so each process is looked up once
            // however many windows it owns.
            var names = new Dictionary<uint, string>();
            var windows = new List<IntPtr>();
            EnumWindows((handle, parameter) =>
            {
                // Skips hidden windows when visibleOnly is set, and skips any window with an
                // owner, because GetWindow command 4 returns the owner handle. Returning true
                // keeps EnumWindows going.
                if ((visibleOnly && !IsWindowVisible(handle)) || GetWindow(handle, 4) != IntPtr.Zero) return true;
                // A null, empty or whitespace name matches windows of every process.
                if (!string.IsNullOrWhiteSpace(processName))
                {
                    uint processId;
                    GetWindowThreadProcessId(handle, out processId);
                    string name;
                    if (!names.TryGetValue(processId, out name))
                    {
                        // A process that has exited or cannot be opened throws here. Its name is
                        // cached as empty, which never equals the non-blank processName, so its
                        // windows are skipped. ProcessName carries no .exe extension, so
                        // processName must be given without one.
                        try { name = Process.GetProcessById((int)processId).ProcessName; }
                        catch { name = string.Empty; }
                        names[processId] = name;
                    }
                    if (!string.Equals(name, processName, StringComparison.OrdinalIgnoreCase)) return true;
                }
                windows.Add(handle);
                return true;
            }, IntPtr.Zero);
            return windows;
        }
    }
}
