/*
 * Every process gets the same desktop path and stub library settings, is kept in started and is
 * stopped by Dispose. Send and Until are how tests wait on a helper, and Window and Cursor touch
 * the desktop file only through Locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the Illustrator stand-in and the helper as the panel does, on a desktop file of their own,
/// and reads and edits that file under the same flock as the Windows stand-in.
/// </summary>
public sealed class StandIns : IDisposable {
    public static readonly String Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    /// <summary>
    /// GetTempFileName creates the empty file, so each StandIns gets its own desktop.
    /// </summary>
    public readonly String Desktop = Path.GetTempFileName();
    readonly List<Process> started = new List<Process>();

    public Process Start(String file, String arguments) {
        ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["WIN32_DESKTOP"] = Desktop;
        // MONO_CONFIG and LD_LIBRARY_PATH point mono at the stubs folder for its native libraries.
        start.EnvironmentVariables["MONO_CONFIG"] = Path.Combine(Stubs, "win32.config");
        start.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
        Process process = Process.Start(start);
        started.Add(process);
        return process;
    }

    public Int32 Illustrator(String extension = "com.qualenix.nestartist.panel") {
        // The stub's first output line is its process id, which Helper passes on to the helper as
        // the renderer.
        return Int32.Parse(Start(Path.Combine(Stubs, "bin", "Illustrator"), extension).StandardOutput.ReadLine());
    }

    public Process Helper(Int32 renderer) {
        return Start("mono", "\"" + typeof(ProcessBarWindow).Assembly.Location + "\" " + renderer);
    }

    public Process Attached() {
        Process helper = Helper(Illustrator());
        Assert.Equal("ready", helper.StandardOutput.ReadLine());
        return helper;
    }

    /// <summary>
    /// One line in, one line out; a command that prints nothing would make this read the answer to
    /// the next one.
    /// </summary>
    public static String Send(Process helper, String command) {
        helper.StandardInput.WriteLine(command);
        return helper.StandardOutput.ReadLine();
    }

    public static void Until(Func<Boolean> condition) {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition()) {
            Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
            Thread.Sleep(20);
        }
    }

    String Locked(String mode, String script) {
        // Every capital D in the script becomes the desktop path, so scripts must hold no other D.
        ProcessStartInfo start = new ProcessStartInfo("flock", mode + " " + Desktop + " -c \"" + script.Replace("D", Desktop) + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(start)) return process.StandardOutput.ReadToEnd();
    }

    /// <summary>
    /// The fields of the first window of that class: handle, pid, parent, class, left, top, right,
    /// bottom, style, ex style, shown, alpha, region.
    /// </summary>
    public String[] Window(String className) {
        // Lines with another field count, such as the four-field cursor line, are skipped; null
        // when no window of that class is listed.
        return Locked("-s", "cat D").Split('\n').Select(line => line.Split(' ')).FirstOrDefault(fields => fields.Length == 13 && fields[3] == className);
    }

    public void Cursor(Int32 x, Int32 y, Int32 buttons) {
        // Replaces the single cursor line under the exclusive lock; copying back with cat keeps
        // the locked file itself in place.
        Locked("-x", "grep -v ^cursor D > D.new; echo cursor " + x + " " + y + " " + buttons + " >> D.new; cat D.new > D; rm D.new");
    }

    public void Dispose() {
        foreach (Process process in started) {
            try { process.StandardInput.Close(); } catch {}
            // Standard input is closed first; a process still running after five seconds is
            // killed.
            if (!process.WaitForExit(5000)) process.Kill();
            process.Dispose();
        }
        File.Delete(Desktop);
    }
}
