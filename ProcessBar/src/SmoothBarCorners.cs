using System;
using System.Runtime.InteropServices;

/// <summary>
/// Round, anti-aliased corners for the compact bar, whose region has 12 × 12 squares cut off its
/// corners. A layered window over the bar shows a quarter circle of the bar's own pixels in each
/// of those squares and is transparent everywhere else.
/// </summary>
public sealed class SmoothBarCorners : IDisposable {
    [StructLayout(LayoutKind.Sequential)] struct Rect { public Int32 Left; public Int32 Top; public Int32 Right; public Int32 Bottom; }

    [DllImport("user32.dll")] static extern Boolean GetWindowRect(IntPtr handle, out Rect rect);
    [DllImport("user32.dll")] static extern Boolean IsWindowVisible(IntPtr handle);
    [DllImport("user32.dll")] static extern IntPtr BeginDeferWindowPos(Int32 count);
    [DllImport("user32.dll")] static extern IntPtr DeferWindowPos(IntPtr positions, IntPtr handle, IntPtr after, Int32 x, Int32 y, Int32 w, Int32 h, UInt32 flags);
    [DllImport("user32.dll")] static extern Boolean EndDeferWindowPos(IntPtr positions);

    /// <summary>
    /// Radius is the side of the squares that Shape cuts off. The extended style is layered,
    /// click-through (transparent), tool window and no-activate.
    /// </summary>
    const Int32 Radius = 12, CornerStyle = 0x080800a0;
    readonly IntPtr owner;
    readonly PanelTransition surface;

    public SmoothBarCorners(IntPtr owner, Int32 height) {
        Rect bounds;
        if (!GetWindowRect(owner, out bounds)) throw new InvalidOperationException("Cannot measure Bar");
        this.owner = owner;
        Int32 width = bounds.Right - bounds.Left;
        surface = new PanelTransition(owner, bounds.Left, bounds.Top, width, height, CornerStyle);
        try {
            Int32[] pixels = new Int32[width * height];
            Marshal.Copy(surface.Pixels, pixels, 0, pixels.Length);
            for (Int32 y = 0; y < height; y += 1) {
                for (Int32 x = 0; x < width; x += 1) {
                    // Mirrors every corner onto the top-left one.
                    Int32 u = Math.Min(x, width - 1 - x), v = Math.Min(y, height - 1 - y);
                    pixels[y * width + x] = u < Radius && v < Radius ? Premultiply(pixels[y * width + x], Coverage(u, v)) : 0;
                }
            }
            Marshal.Copy(pixels, 0, surface.Pixels, pixels.Length);
            surface.ShowSurface();
        }
        catch {
            surface.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The alpha of pixel u,v of the top-left square: the share of its 4 × 4 samples that lie in
    /// the circle of radius 12 centred on the square's inner corner.
    /// </summary>
    static Int32 Coverage(Int32 u, Int32 v) {
        Int32 inside = 0;
        for (Int32 sample = 0; sample < 16; sample += 1) {
            Double dx = Radius - u - (sample % 4 + 0.5) / 4, dy = Radius - v - (sample / 4 + 0.5) / 4;
            if (dx * dx + dy * dy <= Radius * Radius) inside += 1;
        }
        return inside * 255 / 16;
    }

    static Int32 Premultiply(Int32 pixel, Int32 alpha) {
        Int32 result = alpha << 24;
        for (Int32 shift = 0; shift < 24; shift += 8) result |= ((pixel >> shift) & 0xff) * alpha / 255 << shift;
        return result;
    }

    /// <summary>
    /// One deferred batch moves both windows at once: the bar with 0x0014 (no z-order, no
    /// activation), the corners with 0x0015 (also keeping their size).
    /// </summary>
    public Boolean MoveOwner(Int32 x, Int32 y, Int32 width, Int32 height) {
        IntPtr positions = BeginDeferWindowPos(2);
        if (positions != IntPtr.Zero) positions = DeferWindowPos(positions, owner, IntPtr.Zero, x, y, width, height, 0x0014);
        if (positions != IntPtr.Zero) positions = DeferWindowPos(positions, surface.Window, IntPtr.Zero, x, y, 0, 0, 0x0015);
        return positions != IntPtr.Zero && EndDeferWindowPos(positions);
    }

    public String State() {
        Rect bounds;
        GetWindowRect(surface.Window, out bounds);
        return "shown=" + IsWindowVisible(surface.Window) + ";bounds=" + bounds.Left + "," + bounds.Top + "," + (bounds.Right - bounds.Left) + "," + (bounds.Bottom - bounds.Top);
    }

    public void Dispose() {
        surface.Dispose();
    }
}
