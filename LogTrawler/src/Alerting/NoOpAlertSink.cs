/*
 * Discards every alert and returns an already completed task holding true.
 */
namespace LogTrawler.Alerting;

public sealed class NoOpAlertSink : IAlertSink
{
    /// <summary>
    /// The class holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoOpAlertSink Instance = new();

    public Task<bool> SendAsync(AlertMessage alert, CancellationToken ct = default)
        => Task.FromResult(true);
}
