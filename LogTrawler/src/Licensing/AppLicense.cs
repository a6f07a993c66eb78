using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using SGU.Tools;

namespace LogTrawler.Licensing;

/// <summary>
/// Activation/trial check backed by the SGU.Tools licensing client.
/// The API base URL, signing key and app name are the per-product values.
/// </summary>
public static class AppLicense
{
    // --- per-product configuration (change these) ---
    public const string ProductKey = "LogTrawler";
    public const string PurchaseUrl = "https://www.vendor.example/logtrawler";

    // Trial length in days.
    public const int TrialDays = 7;
    public const string PrivacyUrl = "https://www.vendor.example/privacy";
    public const string SupportUrl = "https://support.vendor.example";

    private const string PrimaryUrl = "https://api.licensing-primary.example";
    private const string FallbackUrl = "https://api.vendor.example";
    /// <summary>
    /// Mutable: WithFallbackAsync switches this to the fallback host and later calls reuse it until
    /// that host is unreachable too.
    /// </summary>
    private static string _baseUrl = PrimaryUrl;

    /// <summary>
    /// Once set, this overrides whatever the SDK reports: IsAllowedToRun is false and Status reads
    /// Missing.
    /// </summary>
    private static bool _pinRejected;

    /// <summary>
    /// Signing keys this app accepts, pinned at build time. Empty means no pin check is made,
    /// so a build that ships should list its key so a rogue server can't substitute its own.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["4cb252eef652003d"] =
            """
            -----BEGIN PUBLIC KEY-----
            MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbYfCiVI0rXor4Un6e5zLAdromya4XIFxHp8vGmgI
            aKwjGnne787IwxKbzw2R/y60J2LgNQToiHvNIHMjDddItQ==
            -----END PUBLIC KEY-----
            """
    };

    /// <summary>Where the license file lives. Override for tests/custom paths.</summary>
    public static string? LicenseFilePathOverride { get; set; }

    public static string LicenseFilePath => string.IsNullOrWhiteSpace(LicenseFilePathOverride)
        ? AppPaths.LicenseFile
        : LicenseFilePathOverride!;

    /// <summary>
    /// True only when there is a license or an active trial and the signing key matches the one
    /// this build pinned. Anything else is false, so the app asks for a license instead of running.
    /// </summary>
    public static bool IsAllowedToRun => !_pinRejected
        && (LicenseManager.IsLicensed || LicenseManager.IsTrialActive);

    /// <summary>Raw status (Missing until something is activated).</summary>
    public static LicenseStatus Status => _pinRejected ? LicenseStatus.Missing : LicenseManager.Status;

    /// <summary>Reads (or creates) the cached license file. Call once at startup.</summary>
    public static void Initialize()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
            // Blocks on the async SDK call because Initialize is synchronous and runs before any
            // licensing call.
            LicenseManager.InitializeAsync(BuildConfig()).GetAwaiter().GetResult();
        }
        catch
        {
            // No network / first run: the SDK resolves once there's a license or it's reachable.
        }

        // Runs even when initialization threw, so a cached file with a foreign key is still
        // rejected.
        CheckPinnedKey();
    }

    private static void CheckPinnedKey()
    {
        _pinRejected = false;
        // Nothing to pin against when no keys are listed or no license is bound, so the flag stays
        // cleared.
        if (PinnedKeys.Count == 0 || LicenseManager.Status == LicenseStatus.Missing) return;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            var kid = doc.RootElement.GetProperty("kid").GetString() ?? "";
            var pem = doc.RootElement.GetProperty("publicKeyPem").GetString() ?? "";
            // Both the kid and the PEM must match: an unknown kid, or a known kid with a different
            // key, rejects the file.
            _pinRejected = !PinnedKeys.TryGetValue(kid, out var expected) || !SameKey(expected, pem);
        }
        catch
        {
            // A file that can't be read or lacks kid/publicKeyPem is treated as rejected rather
            // than accepted.
            _pinRejected = true;
        }
    }

    private static bool SameKey(string a, string b)
    {
        // Whitespace is ignored so line-wrapping and indentation differences in the PEM don't
        // cause a mismatch.
        static string Strip(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return Strip(a) == Strip(b);
    }

    public static async Task<(bool ok, string error)> ActivateAsync(string licenseKey, string email, Action<string>? progress = null)
    {
        return await WithFallbackAsync(() => LicenseManager.ActivateAsync(licenseKey, email), progress);
    }

    /// <summary>Imports a signed .license file the customer downloaded from the portal (air-gapped path).</summary>
    public static async Task<(bool ok, string error)> ImportLicenseFileAsync(string path)
    {
        // Keep the previous file bound up front: a file that no key can verify must never be persisted.
        string? previous = null;
        // A read failure leaves previous null, which later means the file is deleted rather than
        // restored.
        try { if (File.Exists(LicenseFilePath)) previous = File.ReadAllText(LicenseFilePath); }
        catch { }

        try
        {
            Initialize();
            var result = await LicenseManager.ImportLicenseFileAsync(path);
            if (!result.Success) return (false, CleanError(result.Error));

            // The import itself can succeed with a file signed by a key this build doesn't pin, so
            // the pin is checked afterwards.
            CheckPinnedKey();
            if (_pinRejected)
            {
                // Restore whatever was bound before rather than discarding a good activation
                // because somebody handed us the wrong file.
                try
                {
                    if (previous != null) File.WriteAllText(LicenseFilePath, previous);
                    else File.Delete(LicenseFilePath);
                }
                catch { }
                // Reloads the SDK from the restored file so in-memory state matches what is on
                // disk again.
                Initialize();
                return (false, "The license file could not be verified (unrecognized signing key). " +
                               "Please contact support.");
            }

            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Starts (or re-checks) the trial. Binds to this machine, same as activation - one trial per
    /// computer, regardless of install folder.
    /// </summary>
    public static async Task<(bool ok, string error)> StartTrialAsync(string email, Action<string>? progress = null)
    {
        // The install id must be on disk before the first trial call so retries present the same
        // identity.
        EnsureInstallId();
        return await WithFallbackAsync(() => LicenseManager.StartOrCheckTrialAsync(email.Trim()), progress);
    }

    /// <summary>Does nothing until 12 hours have passed since the last revalidation.</summary>
    public static async Task RevalidateIfDueAsync()
    {
        // The timestamp is only updated when a call is actually made, so an unlicensed app checks
        // again on every call.
        if (DateTime.UtcNow - _lastRevalidateUtc < TimeSpan.FromHours(12)) return;
        if (!LicenseManager.IsLicensed && !LicenseManager.IsTrialActive) return;

        // Stamped before the call so a failing server is not retried sooner than the 12-hour
        // interval.
        _lastRevalidateUtc = DateTime.UtcNow;
        try { await LicenseManager.RevalidateAsync(); } catch { }
    }

    /// <summary>
    /// True when the address is plausibly deliverable: at most 254 characters, a host with at least
    /// one dot that neither starts nor ends with one, nothing the system parser would have rewritten.
    /// Deliberately no regex - MailAddress handles the grammar, and the returned value must equal
    /// the input (which rejects names, whitespace and any normalization).
    /// </summary>
    public static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        var value = email.Trim();
        return value.Length <= 254 && MailAddress.TryCreate(value, out var parsed)
            && parsed.Address == value && parsed.Host.Contains('.')
            && !parsed.Host.StartsWith('.') && !parsed.Host.EndsWith('.');
    }

    /// <summary>
    /// Writes the local file the trial binds to before the first server call, so every retry on
    /// this machine presents the same installId. Never overwrites an existing license token.
    /// </summary>
    private static void EnsureInstallId()
    {
        try
        {
            if (File.Exists(LicenseFilePath))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
                    // A non-empty token means a real activation exists; the placeholder below must
                    // never overwrite it.
                    if (!string.IsNullOrEmpty(doc.RootElement.GetProperty("token").GetString())) return;
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    // unreadable - replaced below
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
            // The empty token, kid and PEM mark this as a placeholder: ExpiresUtc returns null for
            // it.
            File.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["appName"] = ProductKey,
                ["installId"] = MachineInstallId(),
                ["licenseType"] = "Trial",
                ["token"] = "",
                ["kid"] = "",
                ["publicKeyPem"] = "",
                ["cachedAt"] = DateTimeOffset.UtcNow
            }));
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Identity the SDK registers for a trial/seat: the first 16 bytes of
    /// SHA256("LogTrawler|" + MachineGuid) as lowercase hex, or a fresh random GUID when the
    /// machine GUID isn't readable.
    /// </summary>
    public static string MachineInstallId()
    {
        string? machineGuid = null;
        // A missing key or a non-string value leaves this null and falls through to the random id.
        try { machineGuid ??= Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string; }
        catch { }

        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            // A random id differs on every call, so without a readable MachineGuid the trial
            // binding is not stable across attempts.
            return Guid.NewGuid().ToString("N");
        }

        // Hex of 16 bytes gives 32 lowercase characters; the GUID is trimmed and lowercased so
        // case differences hash the same.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ProductKey + "|" + machineGuid.Trim().ToLowerInvariant())), 0, 16).ToLowerInvariant();
    }

    /// <summary>Expiry (UTC) baked into the current token, or null if unactivated/unreadable.</summary>
    public static DateTimeOffset? ExpiresUtc()
    {
        try
        {
            if (!File.Exists(LicenseFilePath)) return null;
            using var file = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            var token = file.RootElement.GetProperty("token").GetString();
            // The token is read as dot-separated parts with the middle one as base64url JSON; a
            // token without a dot throws and returns null.
            var payload = token?.Split('.')[1];
            if (payload == null) return null;
            var b64 = payload.Replace('-', '+').Replace('_', '/');
            // Restores base64 padding: a 10-character payload gets 2 '=' to reach 12, and a
            // multiple of 4 gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var p = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            return DateTimeOffset.FromUnixTimeSeconds(p.RootElement.GetProperty("expUtc").GetInt64());
        }
        catch { return null; }
    }

    /// <summary>Whole days until the activated license lapses, or null when unlicensed (so a bound trial, which the SDK reports via TrialDaysRemaining, isn't treated as a lapsed license).</summary>
    public static int? FullLicenseDaysRemaining()
    {
        if (!LicenseManager.IsLicensed) return null;
        var expires = ExpiresUtc();
        // Rounds partial days up and floors at 0, so 1.2 days left shows 2 and a past expiry shows
        // 0.
        return expires is { } value ? Math.Max(0, (int)Math.Ceiling((value - DateTimeOffset.UtcNow).TotalDays)) : (int?)null;
    }

    public static string StatusText()
    {
        if (_pinRejected) return "Not licensed - the license file's signing key is not recognized";
        switch (LicenseManager.Status)
        {
            case LicenseStatus.Licensed:
                var expiresAt = ExpiresUtc();
                return expiresAt is { } validUntil
                    ? $"Licensed - expires {validUntil.ToLocalTime():d} ({FullLicenseDaysRemaining()} days left)"
                    : "Licensed";
            case LicenseStatus.Trial:
                // The SDK's count is capped at TrialDays so it never shows more than 7, and a
                // missing value shows 0.
                var days = Math.Min(LicenseManager.TrialDaysRemaining ?? 0, TrialDays);
                return $"Trial - {days} day{(days == 1 ? "" : "s")} remaining";
            case LicenseStatus.TrialExpired:
                return "Trial expired - purchase a license to keep using LogTrawler";
            default:
                // Distinguishes a lapsed license, whose token still carries a past expiry, from
                // never having activated.
                if (ExpiresUtc() is { } expired && expired < DateTimeOffset.UtcNow)
                    return $"License expired {expired.ToLocalTime():d} - renew to keep using LogTrawler";
                return "Not licensed - start a free trial or activate a license";
        }
    }

    /// <summary>Warning text when the license is close to lapsing (trial ending soon, or full license due for renewal); null otherwise.</summary>
    public static string? ExpiryWarning()
    {
        if (LicenseManager.IsTrialActive && LicenseManager.TrialDaysRemaining is { } trial && trial <= 3)
            return $"Your trial ends in {trial} day{(trial == 1 ? "" : "s")}.";
        if (FullLicenseDaysRemaining() is { } days && days <= 30)
            return $"Your license expires in {days} day{(days == 1 ? "" : "s")}.";
        return null;
    }

    // When RevalidateIfDueAsync last reached the licensing server.
    private static DateTime _lastRevalidateUtc = DateTime.MinValue;

    private static LicenseManagerConfig BuildConfig() => new()
    {
        AppName = ProductKey,
        ApiBaseUrl = BaseUrl(),
        ApiKey = string.Empty,
        LicenseFilePath = LicenseFilePath
    };

    private static string BaseUrl() => _baseUrl;

    /// <summary>
    /// How long to wait between clock-skew retries. Settable for the harness.
    /// </summary>
    public static TimeSpan ClockRetryDelay { get; set; } = TimeSpan.FromSeconds(1.5);

    private const int ClockRetries = 8;

    /// <summary>
    /// Every cloud call goes through here: when the primary host can't be reached, the fallback
    /// host is tried once before reporting the failure. The fallback stays in use unless it is
    /// unreachable too.
    /// </summary>
    private static async Task<(bool ok, string error)> WithFallbackAsync(
        Func<Task<LicenseActivationResult>> call, Action<string>? progress)
    {
        try
        {
            Initialize();
            var result = await call();
            // Only an unreachable primary triggers the fallback; any other error is returned from
            // the primary as-is.
            if (!result.Success && IsUnreachable(result.Error) && _baseUrl == PrimaryUrl)
            {
                _baseUrl = FallbackUrl;
                Initialize();
                result = await call();
                // Falls back to the primary for the next call only when both hosts were
                // unreachable.
                if (!result.Success && IsUnreachable(result.Error)) _baseUrl = PrimaryUrl;
            }

            // A license can be 'not yet valid' for a few seconds when this computer's clock runs
            // behind the server's - worth waiting out.
            var attempts = 0;
            // At most 8 extra attempts, so with the default 1.5 s delay the wait is about 12
            // seconds.
            while (!result.Success && IsNotYetValid(result.Error) && attempts < ClockRetries)
            {
                progress?.Invoke("Waiting for this computer's clock to catch up with the licensing server...");
                await Task.Delay(ClockRetryDelay);
                result = await call();
                attempts++;
            }
            // If it's still not accepted after those retries, the customer's clock is behind -
            // surface that directly rather than the raw server message, which they can't act on.
            if (!result.Success && IsNotYetValid(result.Error))
                return (false, "This computer's clock is behind the licensing server's, so the new " +
                               "license isn't valid yet. Turn on automatic time in Windows " +
                               "(Settings > Time & language > Date & time), then try again.");

            if (!result.Success) return (false, CleanError(result.Error));

            // A signing key that doesn't match the pinned one means the response wasn't signed by
            // this product's server - treat the file as unverified.
            CheckPinnedKey();
            return _pinRejected
                ? (false, "The license could not be verified (unrecognized signing key). Please contact support.")
                : (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    private static bool IsNotYetValid(string? error) =>
        error != null && error.Contains("not yet valid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matched by an exact prefix of the SDK message, so a change in that wording stops the
    /// fallback from triggering.
    /// </summary>
    private static bool IsUnreachable(string? error) =>
        error != null && error.StartsWith("Unable to reach the licensing server", StringComparison.Ordinal);

    /// <summary>
    /// The server may answer errors as JSON, and the SDK hands us the response body raw. Pull the
    /// human message out so users see it instead of {"error":"..."}.
    /// </summary>
    private static string CleanError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return "Activation failed.";
        try
        {
            using var doc = JsonDocument.Parse(error);
            // Keys are tried in order; the first string-valued one wins, so "error" beats
            // "message".
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var name in new[] { "error", "message", "title", "detail" })
                    if (doc.RootElement.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String)
                        return prop.GetString()!;
            if (doc.RootElement.ValueKind == JsonValueKind.String) return doc.RootElement.GetString()!;
        }
        catch (JsonException)
        {
            // not JSON - use it as-is
        }

        // Non-JSON bodies, and JSON with no usable key, come back trimmed and unquoted.
        return error.Trim().Trim('"');
    }
}
