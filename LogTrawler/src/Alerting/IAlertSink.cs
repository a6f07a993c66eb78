/*
 * Contract for delivering an AlertMessage asynchronously; the result is a bool.
 */
namespace LogTrawler.Alerting;

public interface IAlertSink
{
    Task<bool> SendAsync(AlertMessage alert, CancellationToken ct = default);
}
