using LogTrawler.Collection;
using LogTrawler.Licensing;
using LogTrawler.Sources;
using LogTrawler.Store;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace LogTrawler;

/// <summary>LogTrawler.exe, the collection service: runs the enabled sources on their schedules
/// until Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetentionInterval = TimeSpan.FromHours(1);

    public static int Main()
    {
        AppPaths.EnsureFolders();
        var version = typeof(Program).Assembly.GetName().Version!.ToString(3);
        var live = new LiveConfig();
        var levelSwitch = new LoggingLevelSwitch(LevelOf(live.Current.LogLevel));
        Log.Logger = Logging.Create("LogTrawler", version, live.Current, levelSwitch);

        // Not disposed: a signal may still arrive while the process exits.
        var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        StopOnSignals(stop);
        try
        {
            Log.Information("LogTrawler {Version} starting in {Folder}", version, AppPaths.ProgramDataPath);
            AppLicense.Initialize();
            RunAsync(live, levelSwitch, version, stop.Token).GetAwaiter().GetResult();
            Log.Information("LogTrawler stopped");
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "LogTrawler stopped on an unexpected error");
            return 1;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    private static async Task RunAsync(LiveConfig live, LoggingLevelSwitch levelSwitch, string version, CancellationToken ct)
    {
        var protector = new CredentialProtector();
        var checkpoints = new DiskCheckpointStore(AppPaths.CheckpointsPath);
        // Runs overlap: a slow source keeps its run going while the next tick polls the others.
        var runs = new List<Task>();
        ILogStore? store = null;
        CollectionEngine? engine = null;
        string? storeFolder = null;
        DateTime? lastRetentionUtc = null;
        var deleted = 0;
        var humioToken = Logging.ResolveHumioToken(live.Current);
        try
        {
            while (true)
            {
                var tick = Task.Delay(Tick, ct);
                try
                {
                    var config = live.Current;
                    levelSwitch.MinimumLevel = LevelOf(config.LogLevel);
                    // Sending errors to Humio can be switched off, or its token changed, while running.
                    if (Logging.ResolveHumioToken(config) is var token && token != humioToken)
                    {
                        humioToken = token;
                        var old = Log.Logger;
                        Log.Logger = Logging.Create("LogTrawler", version, config, levelSwitch);
                        (old as IDisposable)?.Dispose();
                        Log.Information("Sending errors to Humio {State}", token is null ? "switched off" : "switched on");
                    }
                    foreach (var failed in runs.Where(r => r.IsFaulted))
                        Log.Error(failed.Exception, "A collection run failed");
                    runs.RemoveAll(r => r.IsCompleted);

                    // A changed data folder starts a new store there, once no run uses the old one.
                    var folder = AppPaths.StoreFolder(config);
                    if (folder != storeFolder && runs.Count == 0)
                    {
                        store?.Dispose();
                        store = new SqliteLogStore(folder, config.FullTextSearch, canWrite: true);
                        engine = new CollectionEngine(store, checkpoints, c => SourceFactory.Create(c, protector));
                        storeFolder = folder;
                        Log.Information("Storing records in {Folder}", folder);
                    }

                    var now = DateTime.UtcNow;
                    if (lastRetentionUtc is null || now - lastRetentionUtc >= RetentionInterval)
                    {
                        deleted = await store!.ApplyRetentionAsync(config.RetentionDays, now, ct);
                        lastRetentionUtc = now;
                    }

                    await AppLicense.RevalidateIfDueAsync();
                    var licensed = AppLicense.IsAllowedToRun;
                    var request = TakePollRequest(AppPaths.PollRequestFile);
                    var current = engine!;
                    var run = Task.Run(() => RunOnceAsync(current, config, licensed, request, ct));
                    runs.Add(run);
                    // A quick run is written up as soon as it ends; a slow one as it stands at the tick.
                    await Task.WhenAny(run, tick);
                    WriteStatus(AppPaths.StatusFile, engine!, version, licensed, lastRetentionUtc, deleted);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error(ex, "The collection tick failed");
                }
                await tick;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Information("Stopping");
        }
        finally
        {
            try { await Task.WhenAll(runs); }
            catch (OperationCanceledException) { }
            store?.Dispose();
        }
    }

    /// <summary>Takes the poll-now marker (read, then deleted); null when there is none or it is
    /// held for a moment (it is taken on the next tick).</summary>
    internal static PollRequest? TakePollRequest(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // Moved aside first, so a request written while this one is read makes a new marker.
            var taken = path + ".taken";
            File.Move(path, taken, overwrite: true);
            var text = File.ReadAllText(taken);
            File.Delete(taken);
            return PollRequest.Parse(text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>One run over the due sources, plus those the poll request forces.</summary>
    internal static Task<bool> RunOnceAsync(CollectionEngine engine, LogTrawlerConfig config, bool licensed, PollRequest? request, CancellationToken ct)
    {
        if (request is not null)
            Log.Information("Poll requested for {Sources}", request.All ? "every source" : string.Join(", ", request.SourceIds!));
        return engine.RunIfLicensedAsync(config, licensed, request?.All == true, ct, request?.SourceIds);
    }

    internal static void WriteStatus(string path, CollectionEngine engine, string version, bool licensed, DateTime? lastRetentionUtc, int deleted)
        => JsonStore.Write(path, engine.BuildStatus(version, licensed, AppLicense.StatusText(), lastRetentionUtc, deleted));

    // LogLevel is free text: a name Serilog does not know keeps Information.
    private static LogEventLevel LevelOf(string name) =>
        Enum.TryParse<LogEventLevel>(name, ignoreCase: true, out var level) && Enum.IsDefined(typeof(LogEventLevel), level) ? level : LogEventLevel.Information;

    // Mono ends the process on SIGTERM without ProcessExit, and on Ctrl+C too when no terminal is
    // attached. Its UnixSignal (Mono.Posix, a WaitHandle) stops the service on both; off Mono the
    // type is not there and Ctrl+C goes through CancelKeyPress.
    private static void StopOnSignals(CancellationTokenSource stop)
    {
        var type = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
        if (type is null) return;
        foreach (var name in new[] { "SIGINT", "SIGTERM" })
        {
            var signal = (WaitHandle)Activator.CreateInstance(type, Enum.Parse(type.Assembly.GetType("Mono.Unix.Native.Signum")!, name))!;
            new Thread(() => { signal.WaitOne(); stop.Cancel(); }) { IsBackground = true }.Start();
        }
    }
}
