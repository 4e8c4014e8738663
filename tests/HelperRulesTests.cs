/*
 * Calls the static rules of ProcessBarWindow directly, with no desktop file, plus one run of the
 * assembly's self-test; each expected value traces the arithmetic of a rule.
 */
using System;
using System.Diagnostics;
using Xunit;

public class HelperRulesTests {
    [Fact]
    public void SelfTestStartPrintsOk() {
        // Started without the StandIns environment, so the self-test runs without the stub
        // desktop.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(ProcessBarWindow).Assembly.Location + "\" --self-test") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process helper = Process.Start(start)) {
            Assert.Equal("window-helper-ok", helper.StandardOutput.ReadToEnd().Trim());
            helper.WaitForExit();
            Assert.Equal(0, helper.ExitCode);
        }
    }

    [Fact]
    public void ParseIdentityTakesOnlyWholeIdsOfThePlugin() {
        // The result is window id then server id, whatever their order in the text; quotes and
        // leading text are accepted.
        Assert.Equal(new Int64[] { 12, 34 }, ProcessBarWindow.ParseIdentity("x --params_serverid=34 \"--params_windowid=12\" --params_extensionid=com.qualenix.nestartist.panel"));
        Assert.Throws<InvalidOperationException>(() => ProcessBarWindow.ParseIdentity("--params_extensionid=com.qualenix.nestartist.panel --params_windowid=12x --params_serverid=34"));
        Assert.Throws<InvalidOperationException>(() => ProcessBarWindow.ParseIdentity("--params_extensionid=com.other.panel --params_windowid=12 --params_serverid=34"));
    }

    [Fact]
    public void DragBoundsMovesOrClampsFromTheOppositeSide() {
        Assert.Equal(new[] { 110, 190, 800, 600 }, ProcessBarWindow.DragBounds(100, 200, 800, 600, 10, -10, "move", false));
        // Dragging the west edge right by 500 keeps the east edge at 900: 200 + 700 = 100 + 800.
        Assert.Equal(new[] { 200, 200, 700, 600 }, ProcessBarWindow.DragBounds(100, 200, 800, 600, 500, 0, "w", false));
        // With the last argument true, the south-east drag keeps left and top and stops at 350 ×
        // 44.
        Assert.Equal(new[] { 100, 200, 350, 44 }, ProcessBarWindow.DragBounds(100, 200, 400, 100, -500, -500, "se", true));
        // The north-west drag keeps right at 900 and bottom at 800, and stops at 1400 × 780.
        Assert.Equal(new[] { -500, 20, 1400, 780 }, ProcessBarWindow.DragBounds(100, 200, 800, 600, -900, -900, "nw", false));
    }

    [Fact]
    public void RestoringTheFrameAddsNoBitsTheWindowNeverHad() {
        // True clears bits, 0x10c40000 losing 0x00c40000; false ORs back only the given bits, here
        // 0x00800000.
        Assert.Equal(0x10000000, ProcessBarWindow.FrameStyle(0x10c40000, 0x00c40000, true));
        Assert.Equal(0x10800000, ProcessBarWindow.FrameStyle(0x10000000, 0x00800000, false));
        // True leaves only 0x8 of 0x00020309; the 0x100 passed in is not added.
        Assert.Equal(0x00000008, ProcessBarWindow.EdgeStyle(0x00020309, 0x00000100, true));
        Assert.Equal(0x00000108, ProcessBarWindow.EdgeStyle(0x00000008, 0x00000100, false));
    }

    [Fact]
    public void AwaitAttachedPanelFailsAtOnceForAnExitedRendererAndTimesOut() {
        Stopwatch watch = Stopwatch.StartNew();
        // An exited renderer fails at once despite the 5000 ms limit, which the elapsed time under
        // one second checks.
        Assert.Contains("exited", Assert.Throws<InvalidOperationException>(() => ProcessBarWindow.AwaitAttachedPanel(() => new IntPtr(5), () => false, 5000)).Message);
        Assert.True(watch.ElapsedMilliseconds < 1000);
        Assert.Contains("timed out", Assert.Throws<InvalidOperationException>(() => ProcessBarWindow.AwaitAttachedPanel(() => IntPtr.Zero, () => true, 100)).Message);
        Assert.Equal(new IntPtr(7), ProcessBarWindow.AwaitAttachedPanel(() => new IntPtr(7), () => true, 100));
    }
}
