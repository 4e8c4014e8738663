/*
 * Removes the extension folder in two phases. A run without arguments asks the user to confirm,
 * copies this executable to a uniquely named temp file and starts that copy with "--remove" and
 * its own process id, then exits. The copy waits for the original to exit, checks a marker file,
 * deletes the folder and removes the uninstall registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Uninstall {
    [STAThread]
    private static int Main(string[] args) {
        try {
            Application.EnableVisualStyles();
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "CEP", "extensions", "com.qualenix.nestartist");
            // This runs in both phases, so the copy also stops if Illustrator was started after
            // confirmation.
            if (Process.GetProcessesByName("Illustrator").Length > 0) {
                MessageBox.Show("请先保存文档并退出 Illustrator，再卸载插件。", "Illustrator 正在运行");
                return 1;
            }
            if (args.Length == 0) {
                if (MessageBox.Show("确定卸载 qualeNix 排版助手 插件？AI 文档会保留。", "卸载插件", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
                string temp = Path.Combine(Path.GetTempPath(), "qualenix-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, temp);
                Process.Start(new ProcessStartInfo(temp, "--remove " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                return 0;
            }
            if (args.Length != 2 || args[0] != "--remove") return 1;
            int pid;
            if (!int.TryParse(args[1], out pid)) return 1;
            // Waits at most ten seconds; an ArgumentException means the process has already
            // exited, so removal goes ahead.
            try { Process.GetProcessById(pid).WaitForExit(10000); } catch (ArgumentException) {}
            string marker = Path.Combine(target, "qualenix-install.json");
            // Deletion needs the marker file to name the extension id; otherwise the IOException
            // reaches the outer catch, which shows its message and returns 1.
            if (!File.Exists(marker) || !File.ReadAllText(marker).Contains("com.qualenix.nestartist")) throw new IOException("未找到本安装程序管理的插件目录，已停止卸载。");
            Directory.Delete(target, true);
            // Passing false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\qualeNixNestArtist", false);
            MessageBox.Show("插件已卸载。", "qualeNix 排版助手");
            return 0;
        } catch (Exception error) {
            MessageBox.Show(error.Message, "卸载未完成");
            return 1;
        }
    }
}
