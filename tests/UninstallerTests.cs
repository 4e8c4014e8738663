using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Each test starts the built Uninstall.exe under mono with a HOME and temp folder of its own, laid
/// out as the installer leaves them, and answers its dialogs with xdotool on the test's DISPLAY.
/// </summary>
public sealed class UninstallerTests : IDisposable {
    readonly String home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly String plugin, key, manifest;

    public UninstallerTests() {
        plugin = Directory.CreateDirectory(Path.Combine(home, ".config/Adobe/CEP/extensions/com.qualenix.nestartist")).FullName;
        key = Directory.CreateDirectory(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/qualenixnestartist")).FullName;
        File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">NestArtist</value></values>");
        manifest = Path.Combine(plugin, "qualenix-install.json");
        File.WriteAllText(manifest, "{\"extension\":\"com.qualenix.nestartist\"}");
    }

    Process Uninstall(String arguments) {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe") + "\" " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["TMPDIR"] = home;
        return Process.Start(start);
    }

    static Int32 Run(String file, String arguments) {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Waits for a shown window of that name (a dialog's title or button), then presses the keys.
    /// </summary>
    static void Answer(String name, String keys) {
        Assert.Equal(0, Run("timeout", "30 xdotool search --sync --onlyvisible --name " + name));
        Thread.Sleep(300);
        Run("xdotool", "key " + keys);
    }

    static void Exits(Process process, Int32 code) {
        Assert.True(process.WaitForExit(30000));
        Assert.Equal(code, process.ExitCode);
    }

    [Fact]
    public void UninstallRemovesThePluginAfterTheConfirmDialog() {
        using (Process first = Uninstall("")) {
            Answer("^Yes$", "Return");
            Exits(first, 0);
        }
        // The copy in the temp folder says it is done once the folder and the key are gone.
        Answer("qualeNix", "Return");
        Assert.False(Directory.Exists(plugin));
        Assert.False(Directory.Exists(key));
        StandIns.Until(() => Run("pgrep", "-f " + home) != 0);
    }

    [Fact]
    public void GuardsChangeNothing() {
        using (StandIns desktop = new StandIns()) {
            desktop.Illustrator();
            using (Process refused = Uninstall("")) {
                Answer("Illustrator", "Return");
                Exits(refused, 1);
            }
        }
        using (Process declined = Uninstall("")) {
            Answer("^No$", "Tab Return");
            Exits(declined, 0);
        }
        Assert.Empty(Directory.GetFiles(home, "*.exe"));
        File.Delete(manifest);
        using (Process gone = Process.Start("true")) {
            gone.WaitForExit();
            using (Process removal = Uninstall("--remove " + gone.Id)) {
                Answer("^OK$", "Return");
                Exits(removal, 1);
            }
        }
        using (Process wrong = Uninstall("--remove")) Exits(wrong, 1);
        Assert.True(Directory.Exists(plugin));
        Assert.True(Directory.Exists(key));
    }

    public void Dispose() {
        Directory.Delete(home, true);
    }
}
