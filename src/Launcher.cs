/*
 * Runs a single-instance desktop app: a session-scoped named mutex turns away a second launch,
 * `DalberiaTrust.Verify` must pass before any UI opens, and the verification time is logged under
 * the data root. After the window closes, a PowerShell stop script runs and, if the window asked
 * for a restart, the executable is relaunched. `DataRoot` picks the data folder shared by the log
 * and the script calls.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class Launcher
{
    [STAThread]
    static void Main()
    {
        // These live outside the using block so the relaunch happens only after the mutex is
        // disposed; otherwise the new instance could still find it and stop at the already-open
        // check.
        bool restartRequested = false; string restartRoot = null;
        bool createdNew;
        // The "Local\\" prefix limits the name to the current logon session, so `createdNew` is
        // false only when another process in that session holds it.
        using (new Mutex(true, "Local\\Dalberia.Desktop", out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show(
                    "Seltelio ya está abierta en este equipo.",
                    "Seltelio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            string root = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                var startup = Stopwatch.StartNew();
                // Any exception from verification shows its message and ends `Main` before the
                // window is built.
                DalberiaTrust.Verify(root);
                DalberiaStartupDiagnostics.Write(DataRoot(root), "Integridad completa verificada", startup.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Seltelio no pudo verificar su instalacion.\n\n" + ex.Message,
                    "Seltelio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var window = new DalberiaWindow(root);
            Application.Run(window);
            // This is read only after `Run` returns, when the window has closed.
            restartRequested = window.RestartRequested;
            if (restartRequested) restartRoot = root;
            // The stop script runs on every exit that reaches here, whether or not a restart
            // follows.
            StopLocalServices(root);
        }

        if (!restartRequested) return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                WorkingDirectory = restartRoot,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "La actualización está preparada, pero Seltelio no pudo volver a abrirse automáticamente.\n\nAbre Seltelio desde su acceso directo para terminar.\n\n" + ex.Message,
                "Abrir Seltelio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    internal static void StopLocalServices(string root)
    {
        RunLocalServicesScript(root, "Stop-DalberiaServices.ps1");
    }

    internal static string DataRoot(string root)
    {
        string dataRoot = Environment.GetEnvironmentVariable("DALBERIA_DATA_ROOT");
        // A non-blank environment variable wins. Otherwise, for a root like C:\Program
        // Files\WindowsApps\Pkg\ the path contains \WindowsApps\, so data goes to
        // LocalApplicationData\Dalberia\Data; any other root uses root\app.
        if (string.IsNullOrWhiteSpace(dataRoot))
            dataRoot = root.IndexOf(Path.DirectorySeparatorChar + "WindowsApps" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) >= 0
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalberia", "Data")
                : Path.Combine(root, "app");
        return dataRoot;
    }

    internal static void RunLocalServicesScript(string root, string scriptName)
    {
        string dataRoot = DataRoot(root);
        string script = Path.Combine(root, scriptName);
        // A missing script is skipped silently, so nothing is stopped.
        if (!File.Exists(script)) return;
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + QuotedArgument(script) + " -InstallRoot " + QuotedArgument(root) + " -DataRoot " + QuotedArgument(dataRoot),
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
        // The wait is capped at 15 seconds and its result is ignored, so a slower script keeps
        // running while the launcher continues.
        try { if (process != null) process.WaitForExit(15000); }
        finally { if (process != null) process.Dispose(); }
    }

    // Backslashes before a closing quote would escape it, so they are doubled there.
    static string QuotedArgument(string value)
    {
        // For example, C:\app\ becomes "C:\app\\".
        return "\"" + Regex.Replace(value, @"(\\+)$", "$1$1") + "\"";
    }
}
