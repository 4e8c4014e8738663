using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// A snapshot of the panel's pixels, shown in a layered surface window over the panel while the
/// panel itself is resized under it.
/// </summary>
public sealed class PanelTransition : IDisposable {
    [StructLayout(LayoutKind.Sequential)] struct Point { public Int32 X; public Int32 Y; }
    [StructLayout(LayoutKind.Sequential)] struct Extent { public Int32 Width; public Int32 Height; }
    [StructLayout(LayoutKind.Sequential)] struct BitmapInfoHeader {
        public Int32 Size; public Int32 Width; public Int32 Height; public Int16 Planes; public Int16 BitCount;
        public Int32 Compression; public Int32 ImageSize; public Int32 XPixelsPerMeter; public Int32 YPixelsPerMeter; public Int32 ColorsUsed; public Int32 ColorsImportant;
    }
    [StructLayout(LayoutKind.Sequential)] struct BlendFunction { public Byte Operation; public Byte Flags; public Byte SourceAlpha; public Byte AlphaFormat; }

    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader info, UInt32 usage, out IntPtr bits, IntPtr section, UInt32 offset);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr handle);
    [DllImport("gdi32.dll")] static extern Boolean DeleteObject(IntPtr handle);
    [DllImport("gdi32.dll")] static extern Boolean DeleteDC(IntPtr dc);
    [DllImport("user32.dll")] static extern Boolean PrintWindow(IntPtr handle, IntPtr dc, UInt32 flags);
    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)] static extern IntPtr CreateWindowEx(Int32 exStyle, String className, String title, Int32 style, Int32 x, Int32 y, Int32 w, Int32 h, IntPtr owner, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] static extern Boolean UpdateLayeredWindow(IntPtr handle, IntPtr screen, ref Point position, ref Extent size, IntPtr source, ref Point origin, Int32 key, ref BlendFunction blend, UInt32 flags);
    [DllImport("user32.dll")] static extern Boolean ShowWindow(IntPtr handle, Int32 command);
    [DllImport("user32.dll")] static extern Boolean DestroyWindow(IntPtr handle);

    /// <summary>
    /// The surface's extended style: layered, click-through (transparent), topmost, tool window and
    /// no-activate.
    /// </summary>
    const Int32 SurfaceStyle = 0x080800a8;
    public Int32 SourceWidth { get; private set; }
    public Int32 SourceHeight { get; private set; }
    internal IntPtr Window { get; private set; }
    internal readonly IntPtr Pixels;
    readonly Int32 left, top;
    IntPtr dc, bitmap;

    public PanelTransition(IntPtr owner, Int32 left, Int32 top, Int32 width, Int32 height) : this(owner, left, top, width, height, SurfaceStyle) {}

    /// <summary>
    /// The snapshot is a top-down (negative height) 32-bit DIB section. PrintWindow flag 2 is
    /// PW_RENDERFULLCONTENT, which also captures the renderer's accelerated content. The pixels are
    /// made opaque, since a capture leaves the alpha bytes undefined. The surface is a WS_POPUP
    /// (0x80000000) owned by the panel, not yet shown.
    /// </summary>
    internal PanelTransition(IntPtr owner, Int32 left, Int32 top, Int32 width, Int32 height, Int32 extendedStyle) {
        this.left = left;
        this.top = top;
        SourceWidth = width;
        SourceHeight = height;
        BitmapInfoHeader info = new BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
        dc = CreateCompatibleDC(IntPtr.Zero);
        if (dc != IntPtr.Zero) bitmap = CreateDIBSection(dc, ref info, 0, out Pixels, IntPtr.Zero, 0);
        if (bitmap != IntPtr.Zero) SelectObject(dc, bitmap);
        Window = CreateWindowEx(extendedStyle, "Static", null, unchecked((Int32)0x80000000), left, top, width, height, owner, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (bitmap == IntPtr.Zero || Window == IntPtr.Zero || !PrintWindow(owner, dc, 2)) {
            Dispose();
            throw new InvalidOperationException("Cannot prepare panel transition");
        }
        Int32[] pixels = new Int32[width * height];
        Marshal.Copy(Pixels, pixels, 0, pixels.Length);
        for (Int32 index = 0; index < pixels.Length; index += 1) pixels[index] |= unchecked((Int32)0xff000000);
        Marshal.Copy(pixels, 0, Pixels, pixels.Length);
    }

    /// <summary>
    /// Puts the snapshot on the surface at the given opacity. AlphaFormat 1 is AC_SRC_ALPHA (the
    /// pixels carry premultiplied alpha) and flag 2 is ULW_ALPHA.
    /// </summary>
    Boolean Present(Byte alpha) {
        Point position = new Point { X = left, Y = top }, origin = new Point();
        Extent size = new Extent { Width = SourceWidth, Height = SourceHeight };
        BlendFunction blend = new BlendFunction { SourceAlpha = alpha, AlphaFormat = 1 };
        return UpdateLayeredWindow(Window, IntPtr.Zero, ref position, ref size, dc, ref origin, 0, ref blend, 2);
    }

    /// <summary>
    /// 4 is SW_SHOWNOACTIVATE.
    /// </summary>
    public void ShowSurface() {
        if (!Present(255)) throw new InvalidOperationException("Cannot show panel transition");
        ShowWindow(Window, 4);
    }

    /// <summary>
    /// Width and height are the new outer size, already set on the panel. Each frame, about every
    /// 16 ms, eases (cubic ease-out) from the source size to the new one, clips the panel to it and
    /// fades the surface, so that the resized panel shows through. The last frame is exactly the
    /// new size with the surface fully transparent.
    /// </summary>
    public String Animate(Int32 width, Int32 height, Int32 duration, Action<Int32, Int32> clip) {
        Stopwatch watch = Stopwatch.StartNew();
        Int32 frames = 0;
        for (Double progress = 0; progress < 1; frames += 1) {
            progress = Math.Min(1, watch.ElapsedMilliseconds / (Double)duration);
            Double eased = 1 - Math.Pow(1 - progress, 3);
            clip(SourceWidth + (Int32)Math.Round((width - SourceWidth) * eased), SourceHeight + (Int32)Math.Round((height - SourceHeight) * eased));
            Present((Byte)Math.Round(255 * (1 - eased)));
            if (progress < 1) Thread.Sleep(16);
        }
        return "frames=" + frames + ";elapsedMs=" + watch.ElapsedMilliseconds;
    }

    public void Dispose() {
        if (Window != IntPtr.Zero) { DestroyWindow(Window); Window = IntPtr.Zero; }
        if (dc != IntPtr.Zero) { DeleteDC(dc); dc = IntPtr.Zero; }
        if (bitmap != IntPtr.Zero) { DeleteObject(bitmap); bitmap = IntPtr.Zero; }
    }
}
