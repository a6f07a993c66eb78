// Stand-in for the SGU.Tools licensing SDK and its licence server, which can't be had here.
// It always refuses: nothing is ever activated, no trial runs, and activation, trial and import
// each answer with a refusal.
namespace SGU.Tools;

public enum LicenseStatus { Missing, Licensed, Trial, TrialExpired }

public sealed class LicenseManagerConfig
{
    public string AppName { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string LicenseFilePath { get; set; } = "";
}

public sealed class LicenseActivationResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
}

public static class LicenseManager
{
    private const string Refusal = "The licensing server refused the request: this installation cannot be licensed.";

    public static bool IsLicensed => false;
    public static bool IsTrialActive => false;
    public static LicenseStatus Status => LicenseStatus.Missing;
    public static int? TrialDaysRemaining => null;

    public static Task InitializeAsync(LicenseManagerConfig config) => Task.CompletedTask;
    public static Task<LicenseActivationResult> ActivateAsync(string licenseKey, string email) => Refuse();
    public static Task<LicenseActivationResult> StartOrCheckTrialAsync(string email) => Refuse();
    public static Task<LicenseActivationResult> ImportLicenseFileAsync(string path) => Refuse();
    public static Task RevalidateAsync() => Task.CompletedTask;

    private static Task<LicenseActivationResult> Refuse() =>
        Task.FromResult(new LicenseActivationResult { Success = false, Error = Refusal });
}
