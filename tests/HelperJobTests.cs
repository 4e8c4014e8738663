/*
 * Attaches a helper to a fresh renderer for each test and drives it by one-line commands, checking
 * either its one-line answers or the window lines that StandIns.Window reads from the desktop
 * file. Disposing StandIns stops the processes and deletes that file, so no window state carries
 * over between tests.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

public class HelperJobTests {
    [Fact]
    public void AttachHidesTheFrameAndRestoreKeepsItShown() {
        using (StandIns desktop = new StandIns()) {
            Process helper = desktop.Attached();
            String[] panel = desktop.Window("OWL.Dock");
            // Fields 8 and 9 are the style and extended style in hex; after attach neither holds
            // any of the masked bits.
            Assert.Equal(0, Convert.ToInt32(panel[8], 16) & 0x00c40000);
            Assert.Equal(0, Convert.ToInt32(panel[9], 16) & 0x00020301);
            Assert.Equal("caption=False", StandIns.Send(helper, "state"));
            Assert.Equal("restored", StandIns.Send(helper, "restore"));
            // Gives the helper time to put the frame back before the state is asked again.
            System.Threading.Thread.Sleep(200);
            Assert.Equal("caption=True", StandIns.Send(helper, "state"));
            Assert.Equal("folded", StandIns.Send(helper, "fold"));
            Assert.Equal("caption=False", StandIns.Send(helper, "state"));
        }
    }

    [Fact]
    public void CompactSizeCutsTheCornersAndShowsTheCornerWindow() {
        using (StandIns desktop = new StandIns()) {
            Process helper = desktop.Attached();
            Assert.Equal("sized", StandIns.Send(helper, "size:400:100"));
            Assert.Equal("bounds=240,160,400,100", StandIns.Send(helper, "bounds"));
            // Field 12 is the panel's region as '+'-joined rectangles: a centre strip 12..388 at
            // full height and two side strips 12..88 high, which together leave a 12 × 12 square
            // uncovered at each corner of the 400 × 100 bar.
            Assert.Equal("12,0,388,100,0,0+0,12,12,88,0,0+388,12,400,88,0,0", desktop.Window("OWL.Dock")[12]);
            // Picks pid, left, top, right, bottom and shown: the corner window belongs to the
            // helper, spans 240,160 to 640,260 (the bar's 400 × 100) and is shown.
            Assert.Equal(new[] { helper.Id.ToString(), "240", "160", "640", "260", "1" }, desktop.Window("Static").Where((field, index) => index == 1 || index >= 4 && index <= 7 || index == 10));
            Assert.Equal("sized", StandIns.Send(helper, "size:600:120"));
            // Right and bottom become 840 280, that is 600 × 120 from 240,160, so the corner
            // window follows a new compact size.
            Assert.Equal("840 280", String.Join(" ", desktop.Window("Static").Skip(6).Take(2)));
        }
    }

    [Fact]
    public void SnapshotThenConfigureResizesAndDropsTheSurface() {
        using (StandIns desktop = new StandIns()) {
            Process helper = desktop.Attached();
            Assert.Equal("captured", StandIns.Send(helper, "snapshot"));
            String[] surface = desktop.Window("Static");
            // The snapshot surface is shown at full opacity before any resize starts.
            Assert.Equal("1 255", surface[10] + " " + surface[11]);
            Assert.Equal("configured", StandIns.Send(helper, "configure:800:600:100"));
            Assert.Equal("bounds=240,160,800,600", StandIns.Send(helper, "bounds"));
            // Null means no Static line is left, so the surface window is destroyed once the
            // transition ends.
            Assert.Null(desktop.Window("Static"));
        }
    }

    [Fact]
    public void DragAndResizeFollowTheCursorWhileTheButtonIsHeld() {
        using (StandIns desktop = new StandIns()) {
            Process helper = desktop.Attached();
            desktop.Cursor(100, 100, 1);
            // Written directly because the drag gives no answer; the next line read is the bounds
            // reply, still the starting 240,160,436,563.
            helper.StandardInput.WriteLine("drag");
            Assert.Equal("bounds=240,160,436,563", StandIns.Send(helper, "bounds"));
            desktop.Cursor(130, 120, 1);
            // Moving the held cursor by 30,20 moves the panel by the same amount; Until polls
            // because the helper follows the cursor on its own.
            StandIns.Until(() => StandIns.Send(helper, "bounds") == "bounds=270,180,436,563");
            desktop.Cursor(130, 120, 0);
            System.Threading.Thread.Sleep(200);
            desktop.Cursor(0, 0, 1);
            helper.StandardInput.WriteLine("resize:se");
            // The helper still answers commands while the resize is in progress.
            Assert.Equal("caption=False", StandIns.Send(helper, "state"));
            desktop.Cursor(50, 40, 1);
            StandIns.Until(() => StandIns.Send(helper, "bounds") == "bounds=270,180,700,603");
            desktop.Cursor(50, 40, 0);
        }
    }

    [Fact]
    public void ExitPutsTheFrameAndRegionBack() {
        using (StandIns desktop = new StandIns()) {
            Process helper = desktop.Attached();
            Assert.Equal("sized", StandIns.Send(helper, "size:400:100"));
            helper.StandardInput.WriteLine("exit");
            Assert.True(helper.WaitForExit(5000));
            Assert.Equal(0, helper.ExitCode);
            String[] panel = desktop.Window("OWL.Dock");
            // Exit puts the style and extended style back and drops the region ('-'), and the
            // corner window is gone too.
            Assert.Equal("90c40000 00000100 -", panel[8] + " " + panel[9] + " " + panel[12]);
            Assert.Null(desktop.Window("Static"));
        }
    }

    [Fact]
    public void DiagnosticsDescribeTheConfiguredPanel() {
        using (StandIns desktop = new StandIns()) {
            // Set in this process because ProcessBarWindow is created here, not in a helper, and
            // has to find the same desktop file.
            Environment.SetEnvironmentVariable("WIN32_DESKTOP", desktop.Desktop);
            using (ProcessBarWindow window = new ProcessBarWindow(desktop.Illustrator())) {
                window.Configure(500, 100, 50);
                // The metrics follow the frames and elapsed format that PanelTransition.Animate
                // returns.
                Assert.Matches(@"^frames=\d+;elapsedMs=\d+;viewportResizes=1$", window.LastTransitionMetrics);
                Assert.Equal("style=90000000;ex=00000000;outer=500,100;client=500,100;content=10,33,416,520", window.Metrics());
                Assert.Equal("416,520", window.ContentSize());
                // Same format as SmoothBarCorners.State: the corner window is shown at the
                // configured 500 × 100.
                Assert.Equal("shown=True;bounds=240,160,500,100", window.CornerState());
            }
        }
    }

    [Fact]
    public void ErrorsAnswerErrorAndRefusedAttachesExit() {
        using (StandIns desktop = new StandIns()) {
            Process helper = desktop.Attached();
            // Rejected commands answer error and leave the bounds unchanged, as the bounds check
            // below shows.
            Assert.Equal("error", StandIns.Send(helper, "size:300:100"));
            Assert.Equal("error", StandIns.Send(helper, "spin"));
            Assert.Equal("bounds=240,160,436,563", StandIns.Send(helper, "bounds"));
            // A renderer started with another extension id, and this test process's own id, are
            // both refused: the helper prints error and exits with code 1.
            foreach (Process refused in new[] { desktop.Helper(desktop.Illustrator("com.other.panel")), desktop.Helper(Process.GetCurrentProcess().Id) }) {
                Assert.Equal("error", refused.StandardOutput.ReadLine());
                Assert.True(refused.WaitForExit(5000));
                Assert.Equal(1, refused.ExitCode);
            }
        }
    }
}
