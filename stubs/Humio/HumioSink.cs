// Replacement for the Serilog.Sinks.Humio package, which no registry serves here: a small sink
// that batches events and posts them to Humio's structured ingest API
// (<Url>/api/v1/ingest/humio-structured) with the ingest token as a bearer token and the tags.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.Humio
{

public sealed class HumioSinkConfiguration
{
    public string IngestToken { get; set; } = "";
    public int BatchSizeLimit { get; set; } = 50;
    public TimeSpan Period { get; set; } = TimeSpan.FromSeconds(5);
    public string Url { get; set; } = "";
    public Dictionary<string, string> Tags { get; set; } = new();
}

public sealed class HumioSink : ILogEventSink, IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly HumioSinkConfiguration _config;
    private readonly ConcurrentQueue<LogEvent> _queue = new();
    private readonly Timer _timer;
    private int _sending;

    public HumioSink(HumioSinkConfiguration config)
    {
        _config = config;
        _timer = new Timer(_ => _ = FlushAsync(), null, config.Period, config.Period);
    }

    public void Emit(LogEvent logEvent)
    {
        _queue.Enqueue(logEvent);
        if (_queue.Count >= _config.BatchSizeLimit) _ = FlushAsync();
    }

    public async Task FlushAsync()
    {
        if (Interlocked.Exchange(ref _sending, 1) == 1) return;
        try
        {
            while (!_queue.IsEmpty)
            {
                var batch = new List<LogEvent>();
                while (batch.Count < Math.Max(1, _config.BatchSizeLimit) && _queue.TryDequeue(out var e)) batch.Add(e);
                using var request = new HttpRequestMessage(HttpMethod.Post, _config.Url.TrimEnd('/') + "/api/v1/ingest/humio-structured")
                {
                    Content = new StringContent(Body(batch), Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.IngestToken);
                using var response = await Http.SendAsync(request).ConfigureAwait(false);
            }
        }
        catch
        {
            // A sink never throws into the logger; the batch is dropped.
        }
        finally { Interlocked.Exchange(ref _sending, 0); }
    }

    private string Body(List<LogEvent> batch)
    {
        var events = batch.Select(e =>
        {
            var message = new StringWriter();
            e.RenderMessage(message, CultureInfo.InvariantCulture);
            var attributes = e.Properties.ToDictionary(p => p.Key, p => p.Value.ToString());
            attributes["level"] = e.Level.ToString();
            if (e.Exception != null) attributes["exception"] = e.Exception.ToString();
            return new Dictionary<string, object>
            {
                ["timestamp"] = e.Timestamp.ToString("o", CultureInfo.InvariantCulture),
                ["attributes"] = attributes,
                ["rawstring"] = message.ToString()
            };
        }).ToList();
        return JsonSerializer.Serialize(new[] { new Dictionary<string, object> { ["tags"] = _config.Tags, ["events"] = events } });
    }

    public void Dispose()
    {
        _timer.Dispose();
        FlushAsync().GetAwaiter().GetResult();
    }
}
}

namespace Serilog
{
public static class HumioSinkExtensions
{
    public static LoggerConfiguration HumioSink(this LoggerSinkConfiguration sinkConfiguration, Serilog.Sinks.Humio.HumioSinkConfiguration configuration) =>
        sinkConfiguration.Sink(new Serilog.Sinks.Humio.HumioSink(configuration));
}
}
