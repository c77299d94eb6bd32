/*
 * Checks an installation's configuration and files, then hosts its web interface.
 * DalberiaTrust.Verify reads distribution.json, the signed manifest's release and the optional
 * app/.env, and compares selected values against fixed SHA-256 digests; while the protected
 * version is older than the installed release, absent values and some older digests are tolerated.
 * It then hands off to DalberiaIntegrityVerifier, which checks the libsodium binary, the
 * manifest's Ed25519 signature and every listed file's digest. Every failure is raised as an
 * InvalidOperationException with a user-facing message. DalberiaWindow reads APP_URL from .env,
 * starts local services and loads that URL in WebView2; a "restart" web message sets
 * RestartRequested and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The pinned constants are lowercase hex SHA-256 digests, and semicolons separate alternatives in
/// the list constants. The two key migration-source constants are digests of decoded raw key bytes.
/// All other value constants are digests of trimmed UTF-8 text, and SodiumSha256 is the digest of a
/// file.
/// </summary>
internal static class DalberiaTrust
{
    private const string LicensePublicKeySha256 = "91f041eac81536400c12c876ef4adac618f6de1a4519461b4c801e40924df432";
    private const string RecoveryPublicKeySha256 = "e7ec6bb294cf078a716a51b243c8266138d335fbd49b46d0a44df0f0504a47b2";
    private const string UpdatesPublicKeySha256 = "ca2dcd4ecb530e6423199d5ed1c2aba211e0a20db0a29b4afce94d74479f213c";
    private const string RecoveryMigrationSourceSha256 = "f22510b334f5b6b2dea8a45b74d3daee088c76c22a6d7dd512cb54c26e52e7b4";
    private const string UpdatesMigrationSourceSha256 = "f14a70107837dba08c4346a4071b5eaa57137ec7618d2dfd1b575071efe9137d;1e5e172487c82a39ffbebdac1d207c5729890959c3e0e0fa35d27525cc746f70";
    private const string HubPublicKeySha256 = "95b4c700cbcb4d33130a00438feac57a8522b5a7b0d44076465ad0bc1207f39a";
    private const string UpdatesUrlSha256 = "4dca2d046a335a21af4f3cfb7b8e6209c968195607acc2309558f2d1be6aa99c";
    private const string MasterUrlSha256 = "9e547096216f336979f0b54c5520ae9a22923eda1077b601d03312e51658bc4a";
    private const string UpdatesUrlMigrationSourceSha256 = "edfa9a0e6b3632c90f9c056e3e9c750162775ed18ad868f51f722b7778df5447";
    private const string MasterUrlMigrationSourceSha256 = "3d704d21d3a5964dabd4048fecd77c7bd38c39496176b4564543028db6e6f7f2;d9e5727583183d730eb402291cf9ad0228947a32ee5569f93bd327a81f4bdd48";
    private const string SodiumSha256 = "faf94f2336b732320001c0f55b40f39d6caa7fea8347d14f3db39483d3b78f6e";

    internal static void Verify(string root)
    {
        // The order matters: distribution.json is checked first, then the manifest release, then
        // .env, and the signature and file checks run last.
        string distributionPath = Path.Combine(root, "distribution.json");
        if (!File.Exists(distributionPath))
        {
            throw new InvalidOperationException("La instalacion no contiene su configuracion de confianza. Reinstala Seltelio.");
        }
        string distribution = File.ReadAllText(distributionPath);
        // Each JsonValue call throws first if its key is missing, repeated or empty, so a mismatch
        // here always means the value was present but different.
        VerifyHash(JsonValue(distribution, "license_public_key"), LicensePublicKeySha256);
        VerifyHash(JsonValue(distribution, "recovery_public_key"), RecoveryPublicKeySha256);
        // This key is kept because DalberiaIntegrityVerifier base64-decodes it as the Ed25519
        // public key for the manifest signature.
        string expectedUpdatesPublicKey = JsonValue(distribution, "updates_public_key");
        VerifyHash(expectedUpdatesPublicKey, UpdatesPublicKeySha256);
        VerifyHash(JsonValue(distribution, "hub_public_key"), HubPublicKeySha256);
        VerifyHash(JsonValue(distribution, "updates_url"), UpdatesUrlSha256);
        VerifyHash(JsonValue(distribution, "master_url"), MasterUrlSha256);
        // These two values are not pinned here. They are passed on and must equal the signed
        // manifest's release and platform_version.
        string distributionVersion = JsonValue(distribution, "version");
        string distributionPlatformVersion = JsonValue(distribution, "platform_version");

        string integrityPath = Path.Combine(root, "app", "dalberia-integrity.json");
        if (!File.Exists(integrityPath))
        {
            throw new InvalidOperationException("La instalacion no contiene su manifiesto firmado. Reinstala Seltelio.");
        }
        string integrity = File.ReadAllText(integrityPath);
        // The release is read from the decoded payload before any signature check.
        // DalberiaIntegrityVerifier compares it again after verifying the signature.
        string expectedVersion = SignedManifestValue(integrity, "release");

        string environmentPath = Path.Combine(root, "app", ".env");
        // The .env file is optional. When it is absent, none of the environment checks below run.
        if (File.Exists(environmentPath))
        {
            string environment = File.ReadAllText(environmentPath);
            string protectedVersion = EnvironmentValue(environment, "APOWER_VERSION");
            // For example, a protected 1.2.0 against an installed 1.3.0 gives a negative result,
            // so migration is pending. A protected 1.4.0 against 1.3.0 is positive and rejected,
            // and equal versions apply the strict checks.
            int versionDifference = CompareSemanticVersions(protectedVersion, expectedVersion);
            if (versionDifference > 0)
            {
                throw new InvalidOperationException("La version protegida de Seltelio no corresponde con los archivos instalados.");
            }
            bool migrationPending = versionDifference < 0;
            // The license and hub keys accept no older digest. A pending migration only lets them
            // be absent, and a present wrong value still throws.
            VerifyEnvironmentHash(environment, "APOWER_LLAVE_PUBLICA", LicensePublicKeySha256, migrationPending);
            VerifyEnvironmentPublicAuthorityForTransition(
                environment, "APOWER_RECOVERY_PUBLIC_KEY", RecoveryPublicKeySha256, RecoveryMigrationSourceSha256, migrationPending);
            VerifyEnvironmentPublicAuthorityForTransition(
                environment, "APOWER_UPDATES_PUBLIC_KEY", UpdatesPublicKeySha256, UpdatesMigrationSourceSha256, migrationPending);
            VerifyEnvironmentHash(environment, "APOWER_HUB_PUBLIC_KEY", HubPublicKeySha256, migrationPending);
            VerifyEnvironmentUrlForTransition(
                environment, "APOWER_UPDATES_URL", UpdatesUrlSha256, UpdatesUrlMigrationSourceSha256, migrationPending);
            VerifyEnvironmentUrlForTransition(
                environment, "APOWER_MASTER_URL", MasterUrlSha256, MasterUrlMigrationSourceSha256, migrationPending);
            // These values are compared case-insensitively, so "TRUE" passes. Their absence throws
            // even during a migration.
            RequireEnvironmentValue(environment, "APOWER_LICENSE_ENFORCE", "true");
            RequireEnvironmentValue(environment, "APP_ENV", "production");
            RequireEnvironmentValue(environment, "APP_DEBUG", "false");
        }

        DalberiaIntegrityVerifier.Verify(
            root,
            expectedVersion,
            distributionVersion,
            distributionPlatformVersion,
            expectedUpdatesPublicKey,
            SodiumSha256);
    }

    /// <summary>
    /// This is a regex scan, not a JSON parser. It matches "name": "value" at any nesting depth,
    /// takes only string values, cuts a value at its first double quote and does not decode
    /// escapes. Exactly one match is required, so a key repeated anywhere in the text throws. The
    /// result is trimmed.
    /// </summary>
    internal static string JsonValue(string json, string name)
    {
        MatchCollection matches = Regex.Matches(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"([^\"]+)\"");
        if (matches.Count != 1 || string.IsNullOrWhiteSpace(matches[0].Groups[1].Value))
        {
            throw new InvalidOperationException("La configuracion de confianza de Seltelio esta incompleta.");
        }
        return matches[0].Groups[1].Value.Trim();
    }

    private static string SignedManifestValue(string envelope, string name)
    {
        return JsonValue(Encoding.UTF8.GetString(SignedManifestPayload(envelope)), name);
    }

    /// <summary>
    /// Converts the base64url payload to the standard alphabet and restores padding before
    /// decoding. A payload that is empty or longer than 67108864 characters is refused before
    /// decoding.
    /// </summary>
    internal static byte[] SignedManifestPayload(string envelope)
    {
        string payload = JsonValue(envelope, "payload").Replace('-', '+').Replace('_', '/');
        if (payload.Length == 0 || payload.Length > 67108864)
        {
            throw new InvalidOperationException("El manifiesto firmado de Seltelio no es valido.");
        }
        // For example, a length of 10 gives remainder 2 and gets "==", and a length of 11 gets
        // "=". A remainder of 0 needs nothing, while a remainder of 1 can never be valid base64.
        switch (payload.Length % 4)
        {
            case 2:
                payload += "==";
                break;
            case 3:
                payload += "=";
                break;
            case 1:
                throw new InvalidOperationException("El manifiesto firmado de Seltelio no es valido.");
        }
        try
        {
            return Convert.FromBase64String(payload);
        }
        catch (FormatException)
        {
            throw new InvalidOperationException("El manifiesto firmado de Seltelio no es valido.");
        }
    }

    private static string EnvironmentValue(string environment, string name)
    {
        string value;
        if (!TryEnvironmentValue(environment, name, out value))
        {
            throw new InvalidOperationException("La configuracion protegida de Seltelio esta incompleta.");
        }
        return value;
    }

    /// <summary>
    /// Matches a line of the form NAME=rest, where the name may be indented and the = may have
    /// spaces before it. "#NAME=" and "NAME_X=" do not match. If more than one line matches, the
    /// method throws rather than picking one.
    /// </summary>
    internal static bool TryEnvironmentValue(string environment, string name, out string value)
    {
        MatchCollection matches = Regex.Matches(
            environment,
            "^[ \\t]*" + Regex.Escape(name) + "[ \\t]*=(.*)$",
            RegexOptions.Multiline);
        if (matches.Count > 1)
        {
            throw new InvalidOperationException("La configuracion protegida de Seltelio fue duplicada o modificada.");
        }
        // For example, the line ` APP_ENV = "production"\r` captures ` "production"\r`. Trim drops
        // the spaces and the \r left by Windows line endings, and the quote trim leaves
        // production.
        value = matches.Count == 1 ? matches[0].Groups[1].Value.Trim().Trim('"', '\'') : "";
        // The out value is always assigned, so it is "" when the name is absent. A blank or
        // quote-only value makes the method return false.
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// allowMissing only excuses a missing value. A present value that does not match still throws
    /// through VerifyHash.
    /// </summary>
    private static void VerifyEnvironmentHash(string environment, string name, string expected, bool allowMissing)
    {
        string value;
        if (!TryEnvironmentValue(environment, name, out value))
        {
            if (allowMissing)
            {
                return;
            }
            throw new InvalidOperationException("La configuracion protegida de Seltelio esta incompleta.");
        }
        VerifyHash(value, expected);
    }

    /// <summary>
    /// First tries the current digest of the trimmed text. Only while a migration is pending may
    /// the value instead be a base64 32-byte key whose raw-byte digest is in the migration-source
    /// list.
    /// </summary>
    private static void VerifyEnvironmentPublicAuthorityForTransition(
        string environment,
        string name,
        string currentTextSha256,
        string migrationSourceRawSha256,
        bool migrationPending)
    {
        string value;
        if (!TryEnvironmentValue(environment, name, out value))
        {
            if (migrationPending)
            {
                return;
            }
            throw new InvalidOperationException("La configuracion protegida de Seltelio esta incompleta.");
        }
        if (HashMatches(value, currentTextSha256))
        {
            return;
        }
        if (migrationPending && PublicAuthorityHashMatchesAny(value, migrationSourceRawSha256))
        {
            return;
        }
        throw new InvalidOperationException(
            "La configuracion de confianza de Seltelio fue sustituida. Esta copia no puede iniciarse sin autorizacion.");
    }

    /// <summary>
    /// Works like the key variant, but the fallback digests are of the URL text. Malformed list
    /// entries are skipped here instead of throwing.
    /// </summary>
    private static void VerifyEnvironmentUrlForTransition(
        string environment,
        string name,
        string currentTextSha256,
        string migrationSourceTextSha256List,
        bool migrationPending)
    {
        string value;
        if (!TryEnvironmentValue(environment, name, out value))
        {
            if (migrationPending)
            {
                return;
            }
            throw new InvalidOperationException("La configuracion protegida de Seltelio esta incompleta.");
        }
        if (HashMatches(value, currentTextSha256))
        {
            return;
        }
        if (migrationPending && UrlTextHashMatchesAny(value, migrationSourceTextSha256List))
        {
            return;
        }
        throw new InvalidOperationException(
            "La configuracion de confianza de Seltelio fue sustituida. Esta copia no puede iniciarse sin autorizacion.");
    }

    private static bool UrlTextHashMatchesAny(string value, string expectedList)
    {
        // Only 64-character entries without "__" are tried, and any other entry is passed over.
        foreach (string expected in (expectedList ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (expected.Length == 64 && !expected.Contains("__") && HashMatches(value, expected))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts only plain MAJOR.MINOR.PATCH with no leading zeros or suffixes, so "1.02.0" and
    /// "1.2.0-beta" throw. System.Version then compares each part numerically, so 1.10.0 is greater
    /// than 1.9.0.
    /// </summary>
    private static int CompareSemanticVersions(string left, string right)
    {
        if (!Regex.IsMatch(left ?? "", "^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$") ||
            !Regex.IsMatch(right ?? "", "^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$"))
        {
            throw new InvalidOperationException("La version protegida de Seltelio no es valida.");
        }
        return new Version(left).CompareTo(new Version(right));
    }

    private static void RequireEnvironmentValue(string environment, string name, string expected)
    {
        if (!string.Equals(EnvironmentValue(environment, name), expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "La configuracion protegida de Seltelio fue modificada. Reinstala la aplicacion o contacta al proveedor.");
        }
    }

    private static void VerifyHash(string value, string expected)
    {
        if (!HashMatches(value, expected))
        {
            throw new InvalidOperationException("La configuracion de confianza de Seltelio fue sustituida. Esta copia no puede iniciarse sin autorizacion.");
        }
    }

    /// <summary>
    /// A pinned digest that is not 64 characters, or that contains "__", is reported as an invalid
    /// trust root rather than as a mismatch. The value is trimmed, digested as UTF-8, rendered as
    /// lowercase hex without dashes and compared ordinally.
    /// </summary>
    private static bool HashMatches(string value, string expected)
    {
        if (expected.Length != 64 || expected.Contains("__"))
        {
            throw new InvalidOperationException("La ventana de Seltelio no contiene una raiz de confianza valida.");
        }
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            string actual = BitConverter.ToString(
                sha.ComputeHash(Encoding.UTF8.GetBytes(value.Trim()))).Replace("-", "").ToLowerInvariant();
            return string.Equals(actual, expected, StringComparison.Ordinal);
        }
    }

    private static bool PublicAuthorityHashMatchesAny(string value, string expectedList)
    {
        // Every entry is validated before any comparison, so an empty list or a malformed entry
        // throws even if another entry would match.
        string[] expected = (expectedList ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (expected.Length == 0)
        {
            throw new InvalidOperationException("La ventana de Seltelio no contiene una raiz de migracion valida.");
        }
        foreach (string candidate in expected)
        {
            if (candidate.Length != 64 || candidate.Contains("__"))
            {
                throw new InvalidOperationException("La ventana de Seltelio no contiene una raiz de migracion valida.");
            }
        }
        try
        {
            string text = value.Trim();
            byte[] raw = Convert.FromBase64String(text);
            // The text must decode to exactly 32 bytes, and re-encoding those bytes must reproduce
            // the text exactly. Otherwise false is returned, and invalid base64 also returns false
            // through the catch below.
            if (raw.Length != 32 || !string.Equals(Convert.ToBase64String(raw), text, StringComparison.Ordinal))
            {
                return false;
            }
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The digest here is taken over the decoded key bytes, not the text, matching how
                // the migration-source constants are built.
                string actual = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
                foreach (string candidate in expected)
                {
                    if (string.Equals(actual, candidate, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>
/// Appends lines such as "[timestamp] +850ms stage" to storage/logs/desktop-startup.log under the
/// data root, creating the folder first. Any exception is swallowed, so logging can never stop
/// startup.
/// </summary>
internal static class DalberiaStartupDiagnostics
{
    internal static void Write(string dataRoot, string stage, long elapsedMilliseconds)
    {
        try
        {
            string logDirectory = Path.Combine(dataRoot, "storage", "logs");
            Directory.CreateDirectory(logDirectory);
            File.AppendAllText(
                Path.Combine(logDirectory, "desktop-startup.log"),
                "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] +" + elapsedMilliseconds + "ms " +
                    stage + Environment.NewLine,
                Encoding.UTF8);
        }
        catch
        {
        }
    }
}

internal static class DalberiaIntegrityVerifier
{
    /// <summary>
    /// In libsodium, sodium_init returns a negative value only on failure, and
    /// crypto_sign_verify_detached returns 0 only for a valid signature.
    /// </summary>
    [DllImport("libsodium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sodium_init();

    [DllImport("libsodium", CallingConvention = CallingConvention.Cdecl)]
    private static extern int crypto_sign_verify_detached(byte[] signature, byte[] message, ulong messageLength, byte[] publicKey);

    internal static void Verify(
        string root,
        string expectedVersion,
        string distributionVersion,
        string distributionPlatformVersion,
        string expectedUpdatesPublicKey,
        string sodiumSha256)
    {
        string sodiumPath = Path.Combine(root, "libsodium.dll");
        // The library file is hashed before the first P/Invoke call. Native DLLs bind on first
        // use, so a mismatched file throws before any libsodium code runs.
        if (!File.Exists(sodiumPath) || !string.Equals(FileSha256(sodiumPath), sodiumSha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("La biblioteca criptografica de Seltelio fue sustituida. Reinstala Seltelio.");
        }
        if (sodium_init() < 0)
        {
            throw new InvalidOperationException("La biblioteca criptografica de Seltelio no pudo iniciarse.");
        }

        string envelope = File.ReadAllText(Path.Combine(root, "app", "dalberia-integrity.json"));
        byte[] payload = DalberiaTrust.SignedManifestPayload(envelope);
        byte[] signature;
        byte[] publicKey;
        // A FormatException from either decode nulls both arrays. The signature == null test then
        // short-circuits before publicKey.Length is read.
        try
        {
            signature = Convert.FromBase64String(DalberiaTrust.JsonValue(envelope, "signature"));
            publicKey = Convert.FromBase64String(expectedUpdatesPublicKey);
        }
        catch (FormatException)
        {
            signature = publicKey = null;
        }
        // An Ed25519 signature is 64 bytes and a public key 32 bytes. Only the decoded payload
        // bytes are signed, not the rest of the envelope.
        if (signature == null || signature.Length != 64 || publicKey.Length != 32 ||
            crypto_sign_verify_detached(signature, payload, (ulong)payload.Length, publicKey) != 0)
        {
            throw new InvalidOperationException("La firma del manifiesto de Seltelio no es valida. Reinstala Seltelio.");
        }

        // The payload is parsed only after the signature passes. MaxJsonLength is raised so large
        // manifests are not rejected by the serializer's default limit.
        var manifest = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
            .DeserializeObject(Encoding.UTF8.GetString(payload)) as Dictionary<string, object>;
        if (manifest == null)
        {
            throw new InvalidOperationException("El manifiesto firmado de Seltelio no es valido.");
        }
        object release, platformVersion, files;
        manifest.TryGetValue("release", out release);
        manifest.TryGetValue("platform_version", out platformVersion);
        manifest.TryGetValue("files", out files);
        // object.Equals requires release to be a JSON string equal to both values, so a numeric
        // release fails.
        if (!Equals(release, expectedVersion) || !Equals(release, distributionVersion))
        {
            throw new InvalidOperationException("La version del manifiesto firmado no corresponde con la instalacion de Seltelio.");
        }
        if (!Equals(platformVersion, distributionPlatformVersion))
        {
            throw new InvalidOperationException("La version de plataforma del manifiesto firmado no corresponde con la instalacion de Seltelio.");
        }
        // "files" must be a JSON object mapping forward-slash relative paths to digests. An empty
        // object passes with no file checked, and files on disk that are not listed are never
        // examined.
        var fileHashes = files as Dictionary<string, object>;
        if (fileHashes == null)
        {
            throw new InvalidOperationException("El manifiesto firmado de Seltelio no es valido.");
        }
        foreach (KeyValuePair<string, object> file in fileHashes)
        {
            string path = Path.Combine(root, file.Key.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("Falta un archivo de la instalacion de Seltelio: " + file.Key + ". Reinstala Seltelio.");
            }
            // Comparison is exact, so a manifest digest written in uppercase counts as modified.
            if (!Equals(file.Value, FileSha256(path)))
            {
                throw new InvalidOperationException("Un archivo de la instalacion de Seltelio fue modificado: " + file.Key + ". Reinstala Seltelio.");
            }
        }
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns lowercase hex without dashes, the same format
    /// HashMatches produces for text.
    /// </summary>
    private static string FileSha256(string path)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}

internal sealed class DalberiaWindow : Form
{
    private readonly string root;
    private readonly WebView2 webView = new WebView2();

    internal DalberiaWindow(string root)
    {
        this.root = root;
        Text = "Seltelio";
        webView.Dock = DockStyle.Fill;
        webView.WebMessageReceived += OnWebMessageReceived;
        Controls.Add(webView);
    }

    /// <summary>
    /// Set only by a "restart" web message. It stays false when the window closes any other way,
    /// including the missing APP_URL path in OnLoad.
    /// </summary>
    internal bool RestartRequested { get; private set; }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        string environmentPath = Path.Combine(root, "app", ".env");
        string appUrl;
        // The .env file is read only if it exists. A missing file and a missing or blank APP_URL
        // both show the error and close before any service is started.
        if (!File.Exists(environmentPath) ||
            !DalberiaTrust.TryEnvironmentValue(File.ReadAllText(environmentPath), "APP_URL", out appUrl))
        {
            MessageBox.Show(
                "La configuracion de Seltelio no indica la direccion de la aplicacion (APP_URL). Reinstala Seltelio.",
                "Seltelio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Close();
            return;
        }
        Launcher.RunLocalServicesScript(root, "Start-DalberiaServices.ps1");
        // CreationProperties must be assigned before Source, because setting Source starts
        // WebView2 initialization, which reads the user data folder.
        webView.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(Launcher.DataRoot(root), "WebView2")
        };
        // new Uri throws if APP_URL is relative or malformed.
        webView.Source = new Uri(appUrl);
    }

    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // WebMessageAsJson is the posted message as JSON. A posted plain string deserializes to a
        // string, so message is null and the message is ignored, as are objects without action
        // "restart".
        var message = new JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
        object action;
        if (message != null && message.TryGetValue("action", out action) && Equals(action, "restart"))
        {
            RestartRequested = true;
            Close();
        }
    }
}
