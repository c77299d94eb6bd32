/*
 * Exercises the desktop launcher, its trust and integrity checks, the startup log and the main
 * window with xUnit facts, most of them on a fresh temporary root from NewRoot. Window and
 * launcher code runs through RunSta, which records each message box shown and closes it, so a
 * modal dialog cannot stall the fact. Service scripts are observed through FakePowerShell, which
 * puts a logging powershell.exe ahead of the real one on PATH. Signed integrity manifests are
 * built with libsodium's keypair and detached-signature calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class DalberiaTests
{
    /// <summary>
    /// libsodium's crypto_sign uses Ed25519: the caller allocates a 32-byte public key and a
    /// 64-byte secret key.
    /// </summary>
    [DllImport("libsodium")]
    private static extern int crypto_sign_keypair(byte[] publicKey, byte[] secretKey);

    /// <summary>
    /// Writes a 64-byte signature over the message; the length pointer may be null, which is why
    /// IntPtr.Zero is passed below.
    /// </summary>
    [DllImport("libsodium")]
    private static extern int crypto_sign_detached(byte[] signature, IntPtr signatureLength, byte[] message, ulong messageLength, byte[] secretKey);

    [Fact]
    public void LauncherAllowsOneInstanceAndRefusesAnUnverifiedInstallation()
    {
        // Main is private and parameterless, so it is reached by reflection and invoked with no
        // arguments.
        MethodInfo main = typeof(Launcher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        List<string> dialogs = RunSta(() =>
        {
            // The mutex is created already owned, so the first Main call sees the instance as
            // running and is expected to show the first dialog.
            using (var running = new Mutex(true, "Local\\Dalberia.Desktop"))
            {
                main.Invoke(null, null);
                running.ReleaseMutex();
            }
            // With the mutex released, the second run gets past the instance check and is expected
            // to stop at the trust check.
            main.Invoke(null, null);
        });
        Assert.Equal(new[]
        {
            "Seltelio: Seltelio ya está abierta en este equipo.",
            "Seltelio: Seltelio no pudo verificar su instalacion.\n\nLa instalacion no contiene su configuracion de confianza. Reinstala Seltelio."
        }, dialogs);
    }

    [Fact]
    public void TrustRefusesAMissingOrSubstitutedConfiguration()
    {
        string root = NewRoot();
        Assert.Equal(
            "La instalacion no contiene su configuracion de confianza. Reinstala Seltelio.",
            Assert.Throws<InvalidOperationException>(() => DalberiaTrust.Verify(root)).Message);
        // The file now exists but names a different key, so the expected message changes from
        // missing to substituted.
        File.WriteAllText(Path.Combine(root, "distribution.json"), "{\"license_public_key\": \"llave-de-otra-copia\"}");
        Assert.Equal(
            "La configuracion de confianza de Seltelio fue sustituida. Esta copia no puede iniciarse sin autorizacion.",
            Assert.Throws<InvalidOperationException>(() => DalberiaTrust.Verify(root)).Message);
    }

    [Fact]
    public void IntegrityVerifierAcceptsOnlyTheSignedFilesWithThePinnedSodium()
    {
        string root = NewRoot();
        string listed = Path.Combine(root, "app", "index.php");
        File.WriteAllText(listed, "<?php echo 'Seltelio';");
        File.WriteAllText(Path.Combine(root, "libsodium.dll"), "sodium");
        byte[] publicKey = new byte[32], secretKey = new byte[64], signature = new byte[64];
        crypto_sign_keypair(publicKey, secretKey);
        // Manifest keys files by forward-slash paths relative to the root, each mapped to a
        // lowercase hex SHA-256.
        byte[] payload = Encoding.UTF8.GetBytes(
            "{\"release\":\"1.2.3\",\"platform_version\":\"4.5\",\"files\":{\"app/index.php\":\"" + Sha256(listed) + "\"}}");
        crypto_sign_detached(signature, IntPtr.Zero, payload, (ulong)payload.Length, secretKey);
        // The payload goes into the envelope as unpadded base64url, while the signature stays in
        // standard base64; the signature always covers the original payload bytes.
        Action<string> writeEnvelope = signed => File.WriteAllText(
            Path.Combine(root, "app", "dalberia-integrity.json"),
            "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(signed)).TrimEnd('=').Replace('+', '-').Replace('/', '_') +
                "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
        // Only the release, platform and libsodium hash vary between calls; the installed version
        // stays "1.2.3" and the key is the one generated above.
        Func<string, string, string, string> refusal = (release, platform, sodium) => Assert.Throws<InvalidOperationException>(
            () => DalberiaIntegrityVerifier.Verify(root, "1.2.3", release, platform, Convert.ToBase64String(publicKey), sodium)).Message;
        // Pins the hash of the libsodium.dll text file written above; the DllImport calls load the
        // system library, not this file.
        string pinned = Sha256(Path.Combine(root, "libsodium.dll"));
        writeEnvelope(Encoding.UTF8.GetString(payload));

        DalberiaIntegrityVerifier.Verify(root, "1.2.3", "1.2.3", "4.5", Convert.ToBase64String(publicKey), pinned);
        Assert.Equal("La biblioteca criptografica de Seltelio fue sustituida. Reinstala Seltelio.", refusal("1.2.3", "4.5", new string('0', 64)));
        Assert.Equal("La version del manifiesto firmado no corresponde con la instalacion de Seltelio.", refusal("1.2.4", "4.5", pinned));
        Assert.Equal("La version de plataforma del manifiesto firmado no corresponde con la instalacion de Seltelio.", refusal("1.2.3", "4.6", pinned));
        // One appended space changes the file's hash, so it no longer matches the signed entry.
        File.AppendAllText(listed, " ");
        Assert.Equal("Un archivo de la instalacion de Seltelio fue modificado: app/index.php. Reinstala Seltelio.", refusal("1.2.3", "4.5", pinned));
        File.Delete(listed);
        Assert.Equal("Falta un archivo de la instalacion de Seltelio: app/index.php. Reinstala Seltelio.", refusal("1.2.3", "4.5", pinned));
        // The text now says 1.2.4 but the signature still covers 1.2.3, and the release argument
        // matches the new text. The fact expects the signature refusal although app/index.php is
        // already deleted.
        writeEnvelope(Encoding.UTF8.GetString(payload).Replace("1.2.3", "1.2.4"));
        Assert.Equal("La firma del manifiesto de Seltelio no es valida. Reinstala Seltelio.", refusal("1.2.4", "4.5", pinned));
    }

    [Fact]
    public void StartupDiagnosticsAppendsEachStageWithItsMilliseconds()
    {
        string dataRoot = NewRoot();
        DalberiaStartupDiagnostics.Write(dataRoot, "Inicio", 5);
        DalberiaStartupDiagnostics.Write(dataRoot, "Integridad completa verificada", 42);
        // Both Write calls land in one file under storage/logs, one line per call.
        string[] lines = File.ReadAllLines(Path.Combine(dataRoot, "storage", "logs", "desktop-startup.log"));
        Assert.Equal(2, lines.Length);
        // Only the tail after "]" is checked: "+", the milliseconds, "ms", then the stage name.
        Assert.EndsWith("] +42ms Integridad completa verificada", lines[1]);
    }

    [Fact]
    public void WindowStartsServicesOpensAppUrlAndClosesOnlyForRestart()
    {
        string root = NewRoot();
        string log = FakePowerShell(root);
        File.WriteAllText(Path.Combine(root, "Start-DalberiaServices.ps1"), "");
        File.WriteAllText(Path.Combine(root, "app", ".env"), "APP_ENV=production\nAPP_URL=http://localhost:8000/\n");
        // This root has no app/.env, so no APP_URL can be found for the second window.
        string unconfigured = NewRoot();
        List<string> dialogs = RunSta(() =>
        {
            var window = new DalberiaWindow(root);
            window.Show();
            WebView2 view = window.Controls.OfType<WebView2>().Single();
            Assert.Equal(new Uri("http://localhost:8000/"), view.Source);
            // A navigate message must leave the window open; only restart sets RestartRequested
            // and disposes it.
            view.PostWebMessageFromPage("{\"action\":\"navigate\"}");
            Assert.False(window.RestartRequested || window.IsDisposed);
            view.PostWebMessageFromPage("{\"action\":\"restart\"}");
            Assert.True(window.RestartRequested && window.IsDisposed);

            var withoutUrl = new DalberiaWindow(unconfigured);
            withoutUrl.Show();
            // Without APP_URL the window is already disposed after Show, and one dialog is
            // expected.
            Assert.True(withoutUrl.IsDisposed);
        });
        // StartsWith because further arguments may follow the script path in the logged line.
        Assert.StartsWith("-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Path.Combine(root, "Start-DalberiaServices.ps1"), File.ReadAllText(log));
        // Exactly one dialog: the configured window must show none.
        Assert.Equal(new[] { "Seltelio: La configuracion de Seltelio no indica la direccion de la aplicacion (APP_URL). Reinstala Seltelio." }, dialogs);
    }

    [Fact]
    public void StopLocalServicesRunsTheStopScriptOnlyWhenInstalled()
    {
        string root = NewRoot();
        string log = FakePowerShell(root);
        // With no stop script present, powershell must not run at all, so no log is created.
        Launcher.StopLocalServices(root);
        Assert.False(File.Exists(log));
        File.WriteAllText(Path.Combine(root, "Stop-DalberiaServices.ps1"), "");
        Launcher.StopLocalServices(root);
        // Trim drops the newline echo appends; without DALBERIA_DATA_ROOT the data root is
        // root/app.
        Assert.Equal(
            "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Path.Combine(root, "Stop-DalberiaServices.ps1") +
                " -InstallRoot " + root + " -DataRoot " + Path.Combine(root, "app"),
            File.ReadAllText(log).Trim());

        // On Windows the install root ends with "\", as AppDomain's BaseDirectory gives it.
        File.Delete(log);
        // A backslash is a plain name character off Windows, so this makes a new directory and the
        // path reaches the script unchanged.
        root += "\\";
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "Stop-DalberiaServices.ps1"), "");
        // The environment variable overrides the data root and is passed verbatim, trailing
        // backslash included; clearing it in finally keeps later facts on the default.
        Environment.SetEnvironmentVariable("DALBERIA_DATA_ROOT", root + "data\\");
        try { Launcher.StopLocalServices(root); }
        finally { Environment.SetEnvironmentVariable("DALBERIA_DATA_ROOT", null); }
        Assert.Equal(
            "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Path.Combine(root, "Stop-DalberiaServices.ps1") +
                " -InstallRoot " + root + " -DataRoot " + root + "data\\",
            File.ReadAllText(log).Trim());
    }

    private static string NewRoot()
    {
        // A GUID name gives each fact its own tree; "app" is made up front because the facts write
        // there.
        string root = Path.Combine(Path.GetTempPath(), "dalberia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "app"));
        return root;
    }

    private static string Sha256(string path)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            // Yields lowercase hex without dashes, the form the manifest stores.
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }
    }

    // A powershell.exe first on PATH that writes the arguments it was given to the returned log.
    private static string FakePowerShell(string root)
    {
        string bin = Path.Combine(root, "bin");
        Directory.CreateDirectory(bin);
        string log = Path.Combine(root, "powershell.log");
        // echo "$@" joins the arguments with single spaces, so each launch adds one line the facts
        // compare as a string.
        File.WriteAllText(Path.Combine(bin, "powershell.exe"), "#!/bin/sh\necho \"$@\" >> '" + log + "'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "powershell.exe")).WaitForExit();
        // Prepending makes this script the first powershell.exe found; the change lasts for the
        // rest of the process.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    // Runs the action on an STA thread, as the program runs; each message box shown meanwhile is read
    // (Mono keeps its text in msgbox_text) and closed.
    private static List<string> RunSta(Action action)
    {
        var dialogs = new List<string>();
        Exception error = null;
        var thread = new Thread(() =>
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // A Forms timer only ticks while this thread pumps messages, which a message box's
                // modal loop does, so it can close dialogs the action is blocked on.
                timer.Tick += (sender, e) =>
                {
                    // A copy is iterated because closing a form removes it from OpenForms.
                    foreach (Form form in new ArrayList(Application.OpenForms))
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        // Forms without that field, such as DalberiaWindow, are left open.
                        if (text == null) continue;
                        dialogs.Add(form.Text + ": " + text.GetValue(form));
                        form.Close();
                    }
                };
                timer.Start();
                try { action(); }
                catch (Exception ex) { error = ex; }
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Rethrowing keeps the original stack, so an assertion failing on the STA thread fails the
        // fact.
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return dialogs;
    }
}
