/*
 * Wraps the Windows shell desktop wallpaper COM interface to list monitors, set a picture on one
 * monitor and read the picture it shows. Each call creates a fresh COM object and releases it in
 * finally, so no object is kept between calls.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CyteTec.WallChanger;

/// <summary>The monitors Windows knows of and the wallpaper on each.</summary>
static partial class DesktopWallpaper
{
    /// <summary>The monitors that have a size, numbered from 1.</summary>
    public static List<Display> Displays()
    {
        var found = new List<Display>();
        var dw = Create();
        try
        {
            var count = dw.GetMonitorDevicePathCount();
            for (uint index = 0; index < count; index++)
            {
                string monitorId;
                Rect bounds;
                // A monitor whose path or rectangle can't be read is skipped instead of failing
                // the whole list.
                try
                {
                    monitorId = dw.GetMonitorDevicePathAt(index);
                    bounds = dw.GetMonitorRECT(monitorId);
                }
                catch (COMException)
                {
                    continue;
                }

                // Monitors with no width or height are skipped. Portrait means taller than wide,
                // so a square monitor counts as landscape. The number is one more than the count
                // found so far, so skipped monitors leave no gap.
                var width = bounds.Right - bounds.Left;
                var height = bounds.Bottom - bounds.Top;
                if (width <= 0 || height <= 0) continue;

                found.Add(new Display(monitorId, height > width, found.Count + 1));
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dw);
        }
        return found;
    }

    /// <summary>Shows a wallpaper on a monitor.</summary>
    /// <param name="monitorId">The monitor's device path</param>
    /// <param name="path">The path to the wallpaper</param>
    public static void Set(string monitorId, string path)
    {
        var dw = Create();
        try
        {
            // The fill position is set before every change, and it applies to all monitors, not
            // only this one.
            dw.SetPosition(Position.Fill);
            dw.SetWallpaper(monitorId, path);
        }
        finally
        {
            Marshal.ReleaseComObject(dw);
        }
    }

    /// <summary>The wallpaper a monitor shows.</summary>
    /// <param name="monitorId">The monitor's device path</param>
    public static string Get(string monitorId)
    {
        var dw = Create();
        try
        {
            return dw.GetWallpaper(monitorId);
        }
        finally
        {
            Marshal.ReleaseComObject(dw);
        }
    }

    private static IDesktopWallpaper Create() => (IDesktopWallpaper)new DesktopWallpaperClass();

    /// <summary>The shell's desktop wallpaper COM class, which implements IDesktopWallpaper.</summary>
    [ComImport]
    [Guid("C2CF3110-460E-4fc1-B9D0-8A1C0C9CC4BD")]
    private class DesktopWallpaperClass
    {
    }

    /// <summary>
    /// The methods are declared in the interface's vtable order. COM calls them by position, so the
    /// unused ones must stay, and in this order.
    /// </summary>
    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint monitorIndex);
        uint GetMonitorDevicePathCount();
        Rect GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID);
        void SetBackgroundColor(uint color);
        uint GetBackgroundColor();
        void SetPosition(Position position);
        Position GetPosition();
        void SetSlideshow(IntPtr items);
        IntPtr GetSlideshow();
        void SetSlideshowOptions(int options, uint slideshowTick);
        void GetSlideshowOptions(out int options, out uint slideshowTick);
        void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string monitorID, int direction);
        int GetStatus();
        void Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
    }

    /// <summary>
    /// Values as Windows defines them for the wallpaper position.
    /// </summary>
    private enum Position
    {
        Center = 0,
        Tile = 1,
        Stretch = 2,
        Fit = 3,
        Fill = 4,
        Span = 5,
    }

    /// <summary>
    /// Laid out field for field like the Windows RECT, so the marshaller can fill it directly.
    /// </summary>
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
