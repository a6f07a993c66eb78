using System;
using System.Collections.Generic;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace LogTrawler;

public static class Logging
{
    /// <summary>Set this in the environment to override the config file's token.</summary>
    public const string TokenEnvironmentVariable = "LOGTRAWLER_HUMIO_TOKEN";

    /// <summary>Community Humio.</summary>
    public const string HumioUrl = "https://cloud.community.humio.com";

    /// <summary>The built-in ingest token for the product's own logs. A configured token always beats it.
    /// </summary>
    private const string DefaultHumioIngestToken = "<HUMIO_INGEST_TOKEN>";

    /// <summary>Resolves the token that should ship logs to Humio: null when Humio is turned off, otherwise the environment variable, then the config value, then the built-in token.
    ///
    /// The one place the product resolves it, so every part decides the same.
    /// </summary>
    public static string? ResolveHumioToken(LogTrawlerConfig config)
    {
        // The switch wins over every token, including one set in the environment.
        if (!config.HumioEnabled) return null;
        var environment = Environment.GetEnvironmentVariable(TokenEnvironmentVariable);
        // Order is environment, then config, then built-in; each value is trimmed and a blank one
        // is skipped.
        if (!string.IsNullOrWhiteSpace(environment)) return environment.Trim();
        if (!string.IsNullOrWhiteSpace(config.HumioIngestToken)) return config.HumioIngestToken.Trim();
        return DefaultHumioIngestToken;
    }

    /// <summary>One logger for the product.
    /// Daily rolling log in ProgramData, and optionally a Humio sink for errors.
    /// The switch keeps control of the level.
    /// </summary>
    public static Logger Create(string application, string version, LogTrawlerConfig config, LoggingLevelSwitch levelSwitch)
    {
        var log = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .WriteTo.File(Path.Combine(AppPaths.LogPath, application.ToLowerInvariant() + "-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                retainedFileCountLimit: 14,
                shared: true);

        var token = ResolveHumioToken(config);
        if (token is not null)
        {
            // A sub-logger filtering at Error, so Humio receives errors only while the file keeps
            // the level from the switch.
            log.WriteTo.Logger(sub => sub
                .MinimumLevel.Error()
                .WriteTo.HumioSink(new Serilog.Sinks.Humio.HumioSinkConfiguration
                {
                    IngestToken = token,
                    BatchSizeLimit = 50,
                    Period = TimeSpan.FromSeconds(5),
                    Url = HumioUrl,
                    Tags = new Dictionary<string, string>
                    {
                        ["application"] = application,
                        ["version"] = version,
                        ["machine"] = Environment.MachineName
                    }
                }));
        }
        return log.CreateLogger();
    }
}
