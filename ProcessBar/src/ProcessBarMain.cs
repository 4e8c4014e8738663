/*
 * Attaches to a renderer process given by PID, finds the floating panel window that hosts it, and
 * then drives that panel's frame, size, shape and dragging through commands read one line at a
 * time from standard input. Main builds one ProcessBarWindow, hides the frame with a background
 * guard, and answers each command with a status word on stdout, sending failure messages to
 * stderr. ProcessBarWindow finds the panel root from the window and server ids in the renderer's
 * command line. It records the root's original frame, edge and region so that Dispose can put them
 * back. It shares a frame lock and flags between the command loop, the frame guard thread and the
 * drag worker threads, and sizing stores compact mode and visible height for later captures,
 * shaping and drags.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class ProcessBarProgram {
    [STAThread]
    public static Int32 Main(String[] args) {
        // The encoder is built with false so that no byte order mark comes before the first reply,
        // which a reader matching "ready" would otherwise see.
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            // --self-test only checks ParseIdentity against a fixed command line: window id 123
            // and server id 456 must come back in that order. It then prints window-helper-ok and
            // returns 0 without touching any window.
            if (args.Length == 1 && args[0] == "--self-test") {
                Int64[] identity = ProcessBarWindow.ParseIdentity(
                    "--params_extensionid=com.qualenix.nestartist.panel --params_windowid=123 --params_serverid=456");
                if (identity[0] != 123 || identity[1] != 456) throw new Exception("Invalid renderer identity parser");
                Console.WriteLine("window-helper-ok");
                return 0;
            }
            // Otherwise the single argument must be the renderer PID. Int32.Parse on a non-number
            // throws and lands in the outer catch, which prints "error" and returns exit code 1.
            if (args.Length != 1) throw new ArgumentException("Renderer PID required");
            // using makes Dispose run when the loop ends, whether by "exit", end of input or an
            // escaping exception, so the original frame and region are put back.
            using (ProcessBarWindow window = new ProcessBarWindow(Int32.Parse(args[0]))) {
                // The frame is hidden and the guard started before "ready" is printed, so the
                // controller sees ready only once the panel is frameless.
                window.KeepFrameHidden();
                Console.WriteLine("ready");
                String command;
                // ReadLine returns null at end of input, which ends the loop the same way as
                // "exit".
                while ((command = Console.ReadLine()) != null) {
                    // A failed command prints its message to stderr and "error" to stdout, and the
                    // loop keeps reading the next command.
                    try {
                        if (command == "exit") break;
                        if (command == "snapshot") {
                            window.CaptureTransition();
                            Console.WriteLine("captured");
                        }
                        else if (command == "fold") {
                            window.Fold(true);
                            Console.WriteLine("folded");
                        }
                        else if (command == "restore") {
                            window.Fold(false);
                            Console.WriteLine("restored");
                        }
                        else if (command == "drag") window.Drag();
                        else if (command == "bounds") Console.WriteLine("bounds=" + window.Bounds());
                        else if (command == "state") Console.WriteLine("caption=" + window.HasCaption());
                        else {
                            // Both patterns accept only digit runs, so negative values never reach
                            // Configure or Size. A digit run too large for Int32 makes Int32.Parse
                            // throw, which gives "error".
                            Match configure = Regex.Match(command, @"^configure:(\d+):(\d+):(\d+)$");
                            Match size = Regex.Match(command, @"^size:(\d+):(\d+)$");
                            if (configure.Success) {
                                window.Configure(Int32.Parse(configure.Groups[1].Value),
                                    Int32.Parse(configure.Groups[2].Value), Int32.Parse(configure.Groups[3].Value));
                                Console.WriteLine("configured");
                            }
                            else if (size.Success) {
                                window.Size(Int32.Parse(size.Groups[1].Value), Int32.Parse(size.Groups[2].Value));
                                Console.WriteLine("sized");
                            }
                            else if (command.StartsWith("resize:")) window.BeginDrag(command.Substring(7));
                            else throw new ArgumentException("Unknown window command");
                        }
                    } catch (Exception e) {
                        Console.Error.WriteLine(e.Message);
                        Console.WriteLine("error");
                    }
                }
            }
            return 0;
        } catch (Exception e) {
            // Startup failures land here, such as a bad PID, the wrong process or no panel found,
            // and give exit code 1.
            Console.Error.WriteLine(e.Message);
            Console.WriteLine("error");
            return 1;
        }
    }
}

/// <summary>
/// Links a renderer process to its panel root window. child is the window id from the renderer
/// command line, and root is that window's ancestor, checked to have a panel class and to be owned
/// by the host PID. Most public methods call Validate first, so a panel that closed or was
/// re-parented makes commands throw.
/// </summary>
public sealed class ProcessBarWindow : IDisposable {
    /// <summary>
    /// Mirrors the native counted string layout: Length and MaximumLength count bytes, and Buffer
    /// points to the UTF-16 text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct UnicodeString { public UInt16 Length; public UInt16 MaximumLength; public IntPtr Buffer; }
    [StructLayout(LayoutKind.Sequential)] struct Point { public Int32 X; public Int32 Y; }
    [StructLayout(LayoutKind.Sequential)] struct Rect { public Int32 Left; public Int32 Top; public Int32 Right; public Int32 Bottom; }

    [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(UInt32 access, Boolean inherit, Int32 pid);
    [DllImport("kernel32.dll")] static extern Boolean CloseHandle(IntPtr handle);
    [DllImport("ntdll.dll")] static extern Int32 NtQueryInformationProcess(IntPtr handle, Int32 info, IntPtr data, UInt32 size, out UInt32 needed);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr handle, UInt32 flags);
    [DllImport("user32.dll")] static extern UInt32 GetWindowThreadProcessId(IntPtr handle, out UInt32 pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern Int32 GetClassName(IntPtr handle, StringBuilder text, Int32 size);
    [DllImport("user32.dll")] static extern Boolean IsWindow(IntPtr handle);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern Int32 GetWindowLong(IntPtr handle, Int32 index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError=true)] static extern Int32 SetWindowLong(IntPtr handle, Int32 index, Int32 value);
    [DllImport("user32.dll", SetLastError=true)] static extern Boolean SetWindowPos(IntPtr handle, IntPtr after, Int32 x, Int32 y, Int32 w, Int32 h, UInt32 flags);
    [DllImport("user32.dll")] static extern Boolean GetCursorPos(out Point point);
    [DllImport("user32.dll")] static extern Int16 GetAsyncKeyState(Int32 key);
    [DllImport("user32.dll")] static extern Boolean GetWindowRect(IntPtr handle, out Rect rect);
    [DllImport("user32.dll")] static extern Boolean GetClientRect(IntPtr handle, out Rect rect);
    [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(Int32 left, Int32 top, Int32 right, Int32 bottom);
    [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(Int32 left, Int32 top, Int32 right, Int32 bottom, Int32 ellipseWidth, Int32 ellipseHeight);
    [DllImport("gdi32.dll")] static extern Int32 CombineRgn(IntPtr dst, IntPtr a, IntPtr b, Int32 mode);
    [DllImport("gdi32.dll")] static extern Boolean DeleteObject(IntPtr handle);
    [DllImport("user32.dll")] static extern Int32 SetWindowRgn(IntPtr handle, IntPtr region, Boolean redraw);
    [DllImport("user32.dll")] static extern Int32 GetWindowRgn(IntPtr handle, IntPtr region);

    /// <summary>
    /// FrameMask and EdgeMask select the only style bits that Fold clears and restores. All other
    /// bits of the two styles are kept as they are.
    /// </summary>
    const Int32 StyleIndex = -16, FrameMask = 0x00c40000, EdgeMask = 0x00020301;
    /// <summary>
    /// Set by Configure to the string Animate returns plus a fixed suffix. It stays null until an
    /// animated Configure completes.
    /// </summary>
    public String LastTransitionMetrics { get; private set; }
    readonly Process renderer;
    readonly IntPtr child, root;
    readonly UInt32 host;
    /// <summary>
    /// Masked style bits read once at construction; these are the values that Fold(false) puts
    /// back.
    /// </summary>
    readonly Int32 originalFrame, originalEdge;
    /// <summary>
    /// shaped tracks whether a custom region is set now. regionTouched stays true once any region
    /// has been applied, which tells Dispose to put originalRegion back.
    /// </summary>
    Boolean shaped;
    SmoothBarCorners smoothCorners;
    /// <summary>
    /// The root's region at startup, or zero if it had none. It is cleared once SetWindowRgn
    /// accepts it; otherwise Dispose deletes it.
    /// </summary>
    IntPtr originalRegion;
    Boolean regionTouched;
    /// <summary>
    /// Records that the last style change was a fold, so Dispose unfolds only in that case.
    /// </summary>
    Boolean changed;
    /// <summary>
    /// Set by every Fold call. While it is true the guard thread skips refolding.
    /// </summary>
    Boolean restored;
    volatile Boolean disposed;
    readonly Object frameLock = new Object();
    readonly ManualResetEvent frameGuardStop = new ManualResetEvent(false);
    Thread frameGuard;
    /// <summary>
    /// Either 0 or 1, swapped with Interlocked so that at most one drag worker runs at a time.
    /// </summary>
    Int32 dragging;
    /// <summary>
    /// True when the last requested height was under 200. It selects the corner shaping and the
    /// drag minimum sizes.
    /// </summary>
    Boolean compact;
    Int32 visibleHeight;
    /// <summary>
    /// Holds a CaptureTransition result until Configure consumes it or a new capture replaces it.
    /// </summary>
    PanelTransition preparedTransition;

    /// <summary>
    /// Reads the target's string with two NtQueryInformationProcess calls: the first passes no
    /// buffer only to learn the needed size, and the second fills a buffer of that size.
    /// </summary>
    static String CommandLine(Int32 pid) {
        IntPtr handle = OpenProcess(0x1000, false, pid);
        IntPtr buffer = IntPtr.Zero;
        if (handle == IntPtr.Zero) throw new InvalidOperationException("CEP renderer unavailable");
        try {
            UInt32 needed;
            // The first call's status is ignored and only needed is used. A size outside 16 to
            // 262144 bytes is rejected before anything is allocated.
            NtQueryInformationProcess(handle, 60, IntPtr.Zero, 0, out needed);
            if (needed < 16 || needed > 262144) throw new InvalidOperationException("Invalid renderer command line");
            buffer = Marshal.AllocHGlobal((Int32)needed);
            UInt32 capacity = needed;
            if (NtQueryInformationProcess(handle, 60, buffer, capacity, out needed) != 0) throw new InvalidOperationException("Cannot identify renderer");
            UnicodeString value = (UnicodeString)Marshal.PtrToStructure(buffer, typeof(UnicodeString));
            // The returned structure sits at the start of the buffer, and its Buffer pointer must
            // point inside that same allocation. For example, offset 16 with Length 200 needs a
            // capacity of at least 216 bytes.
            Int64 offset = value.Buffer.ToInt64() - buffer.ToInt64();
            if (value.Length % 2 != 0 || offset < 0 || offset + value.Length > capacity) throw new InvalidOperationException("Invalid command line buffer");
            // Length counts bytes, so it is halved to get UTF-16 characters; odd lengths were
            // rejected above.
            return Marshal.PtrToStringUni(value.Buffer, value.Length / 2);
        }
        finally {
            // The buffer is freed only if it was allocated, while the handle is closed on every
            // path, including when a check throws.
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Finds three flags anywhere in the text. The extension id must equal one fixed value, and
    /// both ids must be digit runs followed by whitespace, a quote or the end of text, so
    /// "--params_windowid=123x" throws. Returns {windowId, serverId}; a digit run too long for
    /// Int64 makes Int64.Parse throw.
    /// </summary>
    public static Int64[] ParseIdentity(String text) {
        Match extension = Regex.Match(text, @"--params_extensionid=([^\s""=]+)");
        Match windowId = Regex.Match(text, @"--params_windowid=(\d+)(?=\s|""|$)");
        Match serverId = Regex.Match(text, @"--params_serverid=(\d+)(?=\s|""|$)");
        if (!extension.Success || extension.Groups[1].Value != "com.qualenix.nestartist.panel" || !windowId.Success || !serverId.Success) throw new InvalidOperationException("Not the NestArtist CEP renderer");
        return new Int64[2] { Int64.Parse(windowId.Groups[1].Value), Int64.Parse(serverId.Groups[1].Value) };
    }

    /// <summary>
    /// The steps run in a fixed order: process name check, identity from the command line, a host
    /// name check on the server id, waiting for the panel root, and Validate. Only then are the
    /// original styles and region read.
    /// </summary>
    public ProcessBarWindow(Int32 pid) {
        renderer = Process.GetProcessById(pid);
        if (!renderer.ProcessName.Equals("CEPHtmlEngine", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Not a CEP process");
        Int64[] identity = ParseIdentity(CommandLine(pid));
        child = new IntPtr(identity[0]);
        // Checked casts throw OverflowException when the server id does not fit UInt32 or Int32,
        // instead of wrapping to another PID.
        host = checked((UInt32)identity[1]);
        using (Process illustrator = Process.GetProcessById(checked((Int32)host))) {
            if (!illustrator.ProcessName.Equals("Illustrator", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Not an Illustrator panel");
        }
        root = WaitForPanelRoot();
        Validate();
        originalFrame = GetWindowLong(root, StyleIndex) & FrameMask;
        originalEdge = GetWindowLong(root, -20) & EdgeMask;
        // An empty region serves as the target for GetWindowRgn. A result of 0 means nothing was
        // copied, so the region is deleted and originalRegion stays zero.
        IntPtr region = CreateRectRgn(0, 0, 0, 0);
        if (region != IntPtr.Zero) {
            if (GetWindowRgn(root, region) != 0) originalRegion = region;
            else DeleteObject(region);
        }
    }

    /// <summary>
    /// Pure test used by the probe: the candidate must be nonzero, must differ from the content
    /// window, must be owned by the host PID, and must have a panel class name.
    /// </summary>
    public static Boolean IsAttachedPanel(IntPtr candidate, IntPtr content, UInt32 owner, UInt32 illustrator, String className) {
        return candidate != IntPtr.Zero && candidate != content && owner == illustrator && IsPanelClass(className);
    }

    /// <summary>
    /// Polls for up to 6000 ms until child's ancestor from GetAncestor with flag 2 passes
    /// IsAttachedPanel. If the renderer exits, the wait ends early with an exception.
    /// </summary>
    IntPtr WaitForPanelRoot() {
        return AwaitAttachedPanel(delegate {
            IntPtr candidate = GetAncestor(child, 2);
            UInt32 owner;
            StringBuilder className = new StringBuilder(160);
            GetWindowThreadProcessId(candidate, out owner);
            GetClassName(candidate, className, className.Capacity);
            // IsWindow(child) is also required, so a content window that closes during the wait
            // keeps the probe returning zero.
            return IsWindow(child) && IsAttachedPanel(candidate, child, owner, host, className.ToString()) ? candidate : IntPtr.Zero;
        }, delegate { return !renderer.HasExited; }, 6000);
    }

    /// <summary>
    /// Checks that the renderer is alive before each probe, returns the first nonzero result, and
    /// sleeps 10 ms between tries. With a timeoutMs of 0 or less it throws at once without probing.
    /// </summary>
    public static IntPtr AwaitAttachedPanel(Func<IntPtr> probe, Func<Boolean> rendererAlive, Int32 timeoutMs) {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs) {
            if (!rendererAlive()) throw new InvalidOperationException("CEP renderer exited before panel attachment");
            IntPtr candidate = probe();
            if (candidate != IntPtr.Zero) return candidate;
            Thread.Sleep(10);
        }
        throw new InvalidOperationException("Illustrator floating panel attachment timed out");
    }

    /// <summary>
    /// Rechecks the construction conditions against the current window tree. On failure it throws
    /// with the class and handles in the message, which Main prints to stderr.
    /// </summary>
    void Validate() {
        UInt32 owner;
        StringBuilder className = new StringBuilder(160);
        GetWindowThreadProcessId(root, out owner);
        GetClassName(root, className, className.Capacity);
        if (renderer.HasExited || !IsWindow(child) || root == child || GetAncestor(child, 2) != root ||
            owner != host || !IsPanelClass(className.ToString()))
            throw new InvalidOperationException("Unsupported plugin window: class=" + className + ", root=" + root + ", child=" + child + ", owner=" + owner + ", host=" + host);
    }

    /// <summary>
    /// The comparison is exact and case-sensitive.
    /// </summary>
    public static Boolean IsPanelClass(String name) {
        return name == "OWL.Dock" || name == "PLUGPLUG_UI_NATIVE_WINDOW_CLASS_NAME";
    }

    public Boolean HasCaption() {
        Validate();
        // Bits 0x00c00000 lie inside FrameMask, so this reports false after a fold.
        return (GetWindowLong(root, StyleIndex) & 0x00c00000) != 0;
    }

    /// <summary>
    /// Clears the FrameMask bits and, unless folded, copies back the original's. For example, style
    /// 0x16CF0000 with original 0x00C40000 gives 0x160B0000 when folded and 0x16CF0000 when not.
    /// </summary>
    public static Int32 FrameStyle(Int32 style, Int32 original, Boolean folded) {
        return (style & ~FrameMask) | (folded ? 0 : (original & FrameMask));
    }

    /// <summary>
    /// Works the same way as FrameStyle but with EdgeMask and the frameless flag.
    /// </summary>
    public static Int32 EdgeStyle(Int32 style, Int32 original, Boolean frameless) {
        return (style & ~EdgeMask) | (frameless ? 0 : (original & EdgeMask));
    }

    /// <summary>
    /// Runs under frameLock so that the guard thread and the command loop never interleave style
    /// changes. When both styles already match, nothing is written, so the guard's repeated
    /// Fold(true) only reads.
    /// </summary>
    public void Fold(Boolean folded) {
        lock (frameLock) {
            Validate();
            restored = !folded;
            Int32 style = GetWindowLong(root, StyleIndex);
            Int32 next = FrameStyle(style, originalFrame, folded);
            Int32 extended = GetWindowLong(root, -20);
            Int32 nextExtended = EdgeStyle(extended, originalEdge, folded);
            if (next != style || nextExtended != extended) {
                // SetWindowLong returns the previous value, which can be 0, so 0 counts as failure
                // only when the last error is also nonzero.
                if (next != style && SetWindowLong(root, StyleIndex, next) == 0 && Marshal.GetLastWin32Error() != 0) throw new InvalidOperationException("Cannot update plugin frame");
                if (nextExtended != extended) SetWindowLong(root, -20, nextExtended);
                changed = folded;
                // After the style change, this SetWindowPos call with zero position and size lets
                // the window take up the new styles. A false result throws.
                if (!SetWindowPos(root, IntPtr.Zero, 0, 0, 0, 0, 0x4037)) throw new InvalidOperationException("Cannot refresh plugin frame");
                if (folded) {
                    // After a fold, polls up to 60 times at 5 ms until the outer and client
                    // rectangles have equal sizes. If they never match, the method returns without
                    // error.
                    for (Int32 attempt = 0; attempt < 60; attempt += 1) {
                        Rect outer;
                        Rect client;
                        GetWindowRect(root, out outer);
                        GetClientRect(root, out client);
                        if (outer.Right - outer.Left == client.Right - client.Left && outer.Bottom - outer.Top == client.Bottom - client.Top) break;
                        Thread.Sleep(5);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The host may add the caption back, so a background thread reapplies Fold(true) every 50 ms,
    /// except while the frame is restored, until the next fold. It stops on dispose or after the
    /// first failure, such as the panel going away.
    /// </summary>
    public void KeepFrameHidden() {
        Fold(true);
        // Repeated calls refold the frame but never start a second guard thread.
        if (frameGuard != null) return;
        frameGuard = new Thread(delegate() {
            // WaitOne(50) returns true once Dispose sets the event, which ends the loop; otherwise
            // it times out every 50 ms.
            while (!frameGuardStop.WaitOne(50)) {
                if (disposed) return;
                // The lock is reentrant, so Fold can take it again. Any exception ends the guard
                // for good, and it is not restarted.
                try { lock (frameLock) { if (!restored) Fold(true); } } catch { break; }
            }
        });
        frameGuard.IsBackground = true;
        frameGuard.Start();
    }

    /// <summary>
    /// Width and height are client sizes, and the current frame thickness is added to them. For
    /// example, outer 416x300 with client 400x280 and a request of 600x100 sizes the window to
    /// 616x120 and marks it compact.
    /// </summary>
    public void Size(Int32 width, Int32 height) {
        Validate();
        if (width < 350 || width > 1400 || height < 44 || height > 780) throw new ArgumentOutOfRangeException("size");
        Rect outer, client;
        if (!GetWindowRect(root, out outer) || !GetClientRect(root, out client)) throw new InvalidOperationException("Cannot measure panel");
        // compact and visibleHeight are set before SetWindowPos, so they keep the new values even
        // if sizing then throws.
        compact = height < 200;
        visibleHeight = height;
        Int32 frameWidth = width + (outer.Right - outer.Left) - (client.Right - client.Left);
        Int32 frameHeight = height + (outer.Bottom - outer.Top) - (client.Bottom - client.Top);
        if (!SetWindowPos(root, IntPtr.Zero, 0, 0, frameWidth, frameHeight, 0x4016)) throw new InvalidOperationException("Cannot size panel");
        Shape(frameWidth, frameHeight);
    }

    /// <summary>
    /// In compact mode the region is a full-height centre band plus two side strips inset 12 px at
    /// top and bottom, which cuts 12x12 squares from the corners. For 616x120 the band covers
    /// 12..604 and the strips 0..12 and 604..616 over rows 12..108.
    /// </summary>
    void Shape(Int32 width, Int32 height) {
        if (compact) {
            IntPtr region = CreateRectRgn(12, 0, width - 12, height);
            IntPtr left = CreateRectRgn(0, 12, 12, height - 12);
            IntPtr right = CreateRectRgn(width - 12, 12, width, height - 12);
            if (region == IntPtr.Zero || left == IntPtr.Zero || right == IntPtr.Zero) throw new InvalidOperationException("Cannot prepare Bar corners");
            try {
                // CombineRgn writes into region, and the strips are deleted afterwards. region
                // itself is deleted here only if SetWindowRgn rejects it.
                CombineRgn(region, region, left, 2);
                CombineRgn(region, region, right, 2);
            }
            finally { DeleteObject(left); DeleteObject(right); }
            if (SetWindowRgn(root, region, true) == 0) { DeleteObject(region); throw new InvalidOperationException("Cannot apply Bar corners"); }
            shaped = true;
            regionTouched = true;
            // The smooth-corner helper is made anew for this size. If it cannot be created, the
            // region is cleared so no half-shaped state is left behind.
            if (smoothCorners != null) { smoothCorners.Dispose(); smoothCorners = null; }
            // If the helper throws, the region is cleared and shaped reset before the exception is
            // rethrown.
            try { smoothCorners = new SmoothBarCorners(root, height); }
            catch {
                SetWindowRgn(root, IntPtr.Zero, true);
                shaped = false;
                throw;
            }
        }
        else if (shaped) {
            // Leaving compact mode drops the corner helper and the region, but only when a shape
            // is currently applied.
            if (smoothCorners != null) { smoothCorners.Dispose(); smoothCorners = null; }
            SetWindowRgn(root, IntPtr.Zero, true);
            shaped = false;
        }
    }

    /// <summary>
    /// Replaces any earlier capture. In compact mode the height is capped at visibleHeight, so a
    /// visible height of 100 in a 120 px window captures 100 px.
    /// </summary>
    public void CaptureTransition() {
        Validate();
        if (preparedTransition != null) {
            preparedTransition.Dispose();
            preparedTransition = null;
        }
        Rect outer;
        if (!GetWindowRect(root, out outer)) throw new InvalidOperationException("Cannot capture panel");
        Int32 height = compact
            ? Math.Min(visibleHeight, outer.Bottom - outer.Top)
            : outer.Bottom - outer.Top;
        preparedTransition = new PanelTransition(root, outer.Left, outer.Top, outer.Right - outer.Left, height);
        preparedTransition.ShowSurface();
    }

    void ClipTransition(Int32 width, Int32 height) {
        // A rounded region, one pixel larger than the given size, with 24 px corner ellipses. It
        // is applied without redraw and is also passed to Animate as a callback.
        IntPtr region = CreateRoundRectRgn(0, 0, width + 1, height + 1, 24, 24);
        if (region == IntPtr.Zero) throw new InvalidOperationException("Cannot prepare animated panel region");
        if (SetWindowRgn(root, region, false) == 0) {
            DeleteObject(region);
            throw new InvalidOperationException("Cannot shape animated panel");
        }
        shaped = true;
        regionTouched = true;
    }

    /// <summary>
    /// A duration of 0 resizes at once through Size, and any prepared capture is discarded even
    /// when Size throws.
    /// </summary>
    public void Configure(Int32 width, Int32 height, Int32 duration) {
        Validate();
        if (width < 350 || width > 1400 || height < 44 || height > 780 || duration < 0 || duration > 300)
            throw new ArgumentOutOfRangeException("size");
        Fold(true);
        if (duration == 0) {
            try { Size(width, height); }
            finally { if (preparedTransition != null) { preparedTransition.Dispose(); preparedTransition = null; } }
            return;
        }
        // Uses the capture from an earlier "snapshot" if there is one, otherwise captures now.
        // Either way the field is cleared so this method alone disposes the transition.
        if (preparedTransition == null) CaptureTransition();
        PanelTransition transition = preparedTransition;
        preparedTransition = null;
        Rect outer, client;
        if (!GetWindowRect(root, out outer) || !GetClientRect(root, out client)) {
            transition.Dispose();
            throw new InvalidOperationException("Cannot measure panel");
        }
        Int32 frameWidth = width + (outer.Right - outer.Left) - (client.Right - client.Left);
        Int32 frameHeight = height + (outer.Bottom - outer.Top) - (client.Bottom - client.Top);
        compact = height < 200;
        visibleHeight = height;
        try {
            // The corner helper is dropped before the rounded clip takes over during the
            // animation.
            if (smoothCorners != null) {
                smoothCorners.Dispose();
                smoothCorners = null;
            }
            // The window is clipped to the captured source size first and only then resized to the
            // new frame size.
            ClipTransition(transition.SourceWidth, transition.SourceHeight);
            if (!SetWindowPos(root, IntPtr.Zero, 0, 0, frameWidth, frameHeight, 0x0016))
                throw new InvalidOperationException("Cannot size panel");
            LastTransitionMetrics = transition.Animate(frameWidth, frameHeight, duration, ClipTransition)
                + ";viewportResizes=1";
        }
        finally {
            // The final shape for the new size is applied unless the object was disposed
            // meanwhile. The transition is disposed even if Shape throws.
            try { if (!disposed) Shape(frameWidth, frameHeight); }
            finally { transition.Dispose(); }
        }
    }

    public String Bounds() {
        Validate();
        Rect outer;
        GetWindowRect(root, out outer);
        // Returns "left,top,width,height" of the outer rectangle in screen coordinates.
        return outer.Left + "," + outer.Top + "," + (outer.Right - outer.Left) + "," + (outer.Bottom - outer.Top);
    }

    public String ContentSize() {
        Validate();
        Rect content;
        // Returns the client size of the content window as "width,height".
        GetClientRect(child, out content);
        return (content.Right - content.Left) + "," + (content.Bottom - content.Top);
    }

    public String CornerState() {
        Validate();
        // Returns "none" when no corner helper exists.
        return smoothCorners == null ? "none" : smoothCorners.State();
    }

    public String Metrics() {
        Validate();
        Rect outer, client, content;
        GetWindowRect(root, out outer);
        GetClientRect(root, out client);
        GetWindowRect(child, out content);
        // Styles are printed as eight hex digits, and the content rectangle is given relative to
        // the outer rectangle's top-left corner.
        return "style=" + GetWindowLong(root, StyleIndex).ToString("X8") + ";ex=" + GetWindowLong(root, -20).ToString("X8") +
            ";outer=" + (outer.Right - outer.Left) + "," + (outer.Bottom - outer.Top) +
            ";client=" + (client.Right - client.Left) + "," + (client.Bottom - client.Top) +
            ";content=" + (content.Left - outer.Left) + "," + (content.Top - outer.Top) + "," + (content.Right - content.Left) + "," + (content.Bottom - content.Top);
    }

    /// <summary>
    /// dx and dy are the cursor offset from where the drag started. "move" shifts the window, and
    /// each edge letter moves that side with the size clamped between the minimum and 1400 by 780.
    /// For example, non-compact width 800 with edge "w" and dx 150 gives 650, which clamps to 700,
    /// so left moves only 100 px.
    /// </summary>
    public static Int32[] DragBounds(Int32 left, Int32 top, Int32 width, Int32 height, Int32 dx, Int32 dy, String edge, Boolean compact) {
        if (edge == "move") return new Int32[] { left + dx, top + dy, width, height };
        Int32 right = left + width, bottom = top + height;
        Int32 minWidth = compact ? 350 : 700, minHeight = compact ? 44 : 480;
        // East and south are resolved before west and north, so "se" and "nw" each adjust two
        // sides from the same start rectangle.
        if (edge.Contains("e")) right = left + Math.Max(minWidth, Math.Min(1400, width + dx));
        if (edge.Contains("s")) bottom = top + Math.Max(minHeight, Math.Min(780, height + dy));
        if (edge.Contains("w")) left = right - Math.Max(minWidth, Math.Min(1400, width - dx));
        if (edge.Contains("n")) top = bottom - Math.Max(minHeight, Math.Min(780, height - dy));
        return new Int32[] { left, top, right - left, bottom - top };
    }

    public void Drag() {
        BeginDrag("move");
    }

    public void BeginDrag(String edge) {
        Validate();
        if (!Regex.IsMatch(edge, "^(move|n|s|e|w|ne|nw|se|sw)$")) throw new ArgumentException("edge");
        // A call made while a drag is running returns silently, and a failed start measurement
        // releases the flag again.
        if (Interlocked.CompareExchange(ref dragging, 1, 0) != 0) return;
        Point start;
        Rect bounds;
        if (!GetCursorPos(out start) || !GetWindowRect(root, out bounds)) {
            Interlocked.Exchange(ref dragging, 0);
            return;
        }
        // compact is copied so that a resize during the drag does not change the minimum sizes.
        Boolean small = compact;
        Thread worker = new Thread(delegate() {
            try {
                // Runs every 16 ms while the high bit of GetAsyncKeyState(1) shows the key held
                // down and the object is not disposed. Every position is computed from the start
                // cursor and rectangle, not from the previous step.
                while (!disposed && (GetAsyncKeyState(1) & 0x8000) != 0) {
                    Validate();
                    Point point;
                    if (!GetCursorPos(out point)) break;
                    Int32[] next = DragBounds(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, point.X - start.X, point.Y - start.Y, edge, small);
                    SmoothBarCorners corners = smoothCorners;
                    // A compact move with a corner helper goes through MoveOwner, and a false
                    // result ends the drag.
                    if (small && edge == "move" && corners != null) { if (!corners.MoveOwner(next[0], next[1], next[2], next[3])) break; }
                    else if (!SetWindowPos(root, IntPtr.Zero, next[0], next[1], next[2], next[3], 0x4014)) break;
                    Thread.Sleep(16);
                }
            }
            catch {}
            finally {
                // Validate failures end the drag silently, and the flag is always released.
                Interlocked.Exchange(ref dragging, 0);
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    /// <summary>
    /// Marks the object disposed, stops the guard and waits up to 1 s so it cannot refold after the
    /// unfold. It then drops the transition and corner helper, restores the region and unfolds if
    /// folded. Exceptions in these steps are swallowed so the remaining cleanup still runs.
    /// </summary>
    public void Dispose() {
        disposed = true;
        frameGuardStop.Set();
        if (frameGuard != null && frameGuard != Thread.CurrentThread) frameGuard.Join(1000);
        try {
            if (preparedTransition != null) {
                preparedTransition.Dispose();
                preparedTransition = null;
            }
            if (smoothCorners != null) { smoothCorners.Dispose(); smoothCorners = null; }
            if (regionTouched) {
                // Once SetWindowRgn accepts originalRegion, the field is cleared so that the
                // region is not deleted below.
                if (SetWindowRgn(root, originalRegion, true) != 0) originalRegion = IntPtr.Zero;
                shaped = false;
            }
            // Fold(false) calls Validate, so if the panel is gone it throws into the empty catch.
            if (changed) Fold(false);
        } catch {}
        if (originalRegion != IntPtr.Zero) { DeleteObject(originalRegion); originalRegion = IntPtr.Zero; }
        frameGuardStop.Dispose();
        renderer.Dispose();
    }
}
