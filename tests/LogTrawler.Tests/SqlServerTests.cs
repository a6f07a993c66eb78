/*
 * Tests the SQL Server log source by putting a scripted query runner in place of the server. Each
 * stream must turn one canned row into a record with the right level, key and UTC time. Paging
 * runs by ascending id up to a ceiling read first by a ".MaxId" query. A failing stream is
 * recorded while the others keep going, and the batch fails when every stream fails or the server
 * is unreachable. Edition checks, error-number mapping and the on-disk message catalogue are also
 * covered.
 */
using System.Net.Sockets;
using LogTrawler.Sources;
using Xunit;

namespace LogTrawler.Tests;

public class SqlServerTests
{
    /// <summary>
    /// Fixed clock for every test, so the expected lookback and catalogue times are exact.
    /// </summary>
    static readonly DateTime Now = new(2026, 3, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>Answers by query name; a name without an answer gives no rows.</summary>
    sealed class FakeRunner : ISqlQueryRunner, ISqlQueryRunnerFactory
    {
        /// <summary>
        /// Keyed by SqlQuery.Name; a query whose name has no entry gets an empty SqlRows.
        /// </summary>
        public readonly Dictionary<string, Func<SqlQuery, SqlRows>> Answers = new();
        /// <summary>
        /// Every query, in the order sent, whether answered or failed, so tests can read back the
        /// parameters of the last call by name.
        /// </summary>
        public readonly List<SqlQuery> Sent = [];
        /// <summary>
        /// Replaces any earlier answer for the name, which lets a test swap a canned answer
        /// mid-test.
        /// </summary>
        public FakeRunner Rows(string name, params SqlRow[] rows) { Answers[name] = _ => new SqlRows(rows); return this; }
        /// <summary>
        /// The thrown message is the query name plus " failed", which the failure tests match
        /// exactly.
        /// </summary>
        public FakeRunner Fails(string name, SourceErrorKind kind) { Answers[name] = q => throw new SourceException(kind, q.Name + " failed"); return this; }
        public SqlQuery Last(string name) => Sent.Last(q => q.Name == name);
        public Task<SqlRows> QueryAsync(SqlQuery q, CancellationToken ct)
        {
            Sent.Add(q);
            // The query is logged before the answer runs, so a failing answer still shows up in
            // Sent.
            return Task.FromResult(Answers.TryGetValue(q.Name, out var a) ? a(q) : new SqlRows());
        }
        /// <summary>
        /// Returns itself for every settings value, so the source under test and the test share one
        /// Sent log.
        /// </summary>
        public ISqlQueryRunner Create(SqlServerSettings settings) => this;
        public void Dispose() { }
    }

    /// <summary>
    /// The 60-minute span is the server's offset from UTC, as the stream test's expected times
    /// show.
    /// </summary>
    static SqlServerInfo Info(int major = 15, int engineEdition = 2) =>
        new("SQL01", "", major, major + ".0.4312.2", "Standard Edition", engineEdition, false, "", TimeSpan.FromMinutes(60), Now);

    /// <summary>
    /// Builds a fresh stream context with source id "s", which becomes the first part of every
    /// record key.
    /// </summary>
    static SqlStreamContext Ctx(FakeRunner r) => new()
    {
        Runner = r, Info = Info(), Settings = new SqlServerSettings(), SourceId = "s", Host = "H", NowUtc = Now,
    };

    /// <summary>
    /// Server-local 02:00, which becomes 01:00 UTC after the one-hour offset.
    /// </summary>
    static readonly DateTime Local = new(2026, 3, 15, 2, 0, 0);

    /// <summary>
    /// Each case gives stream, query name, id column, one row and the expected level, key suffix,
    /// channel, event id and message. The rows also check trimming ("PK violation " loses its
    /// trailing space) and, for the backup, 10737418240 bytes worded as "10 GB". The agent row has
    /// run_date 20260315 and run_time 20000 (02:00:00), so it lands at the same 01:00 UTC as the
    /// others.
    /// </summary>
    public static TheoryData<string, string, string, SqlRow, LogSeverity, string, string?, long?, string> StreamRows => new()
    {
        { "AgentJobHistory", "AgentJobHistory.Read", "instance_id",
          SqlRow.Of(("instance_id", 11L), ("job_name", "ETL"), ("step_id", 2), ("step_name", "Load"), ("run_status", 0), ("run_date", 20260315),
                    ("run_time", 20000), ("sql_message_id", 2627), ("message", "PK violation ")),
          LogSeverity.Error, "job|11", "ETL", 2627, "Job 'ETL' step 2 'Load' failed: PK violation" },
        { "BackupHistory", "BackupHistory.Backups", "backup_set_id",
          SqlRow.Of(("backup_set_id", 501L), ("database_name", "Sales"), ("type", "D"), ("backup_finish_date", Local), ("backup_size", 10737418240m), ("is_damaged", true)),
          LogSeverity.Warning, "backup|501", "Sales", null, "Backup of database 'Sales' (full) is marked damaged: 10 GB" },
        { "BackupHistory", "BackupHistory.Restores", "restore_history_id",
          SqlRow.Of(("restore_history_id", 7L), ("restore_date", Local), ("destination_database_name", "T"), ("restore_type", "L")),
          LogSeverity.Information, "restore|7", "T", null, "Restore (log) into database 'T'" },
        { "DatabaseMail", "DatabaseMail.Read", "log_id",
          SqlRow.Of(("log_id", 40L), ("event_type", 2), ("log_date", Local), ("description", "slow "), ("mailitem_id", 12)),
          LogSeverity.Warning, "mail|40", null, null, "Database Mail warning (mail item 12): slow" },
        { "SsisLog", "SsisLog.Read", "id",
          SqlRow.Of(("id", 3L), ("event_name", "OnError"), ("source", "Pkg"), ("starttime", Local), ("datacode", -5), ("message", "boom")),
          LogSeverity.Error, "ssis|3", "Pkg", -5, "OnError in 'Pkg': boom" },
    };

    [Theory, MemberData(nameof(StreamRows))]
    public async Task StreamMapsItsRowsAndResumesAfterItsCheckpoint(string stream, string query, string idColumn, SqlRow row,
        LogSeverity level, string key, string? channel, long? eventId, string message)
    {
        // A ceiling of 1000 sits well above every row id, so the single row is read.
        var fake = new FakeRunner().Rows(query + ".MaxId", SqlRow.Of(("max_id", 1000L))).Rows(query, row);
        // BuildStreams with one flag set yields exactly one stream, which Single enforces.
        var s = SqlServerSource.BuildStreams((SqlStreams)Enum.Parse(typeof(SqlStreams), stream)).Single();

        var first = await s.ReadAsync(Ctx(fake), null, 10, default);
        var r = Assert.Single(first.Records);
        // The key is source id, stream name and the row's own key joined by "|", and the provider
        // is the stream name.
        Assert.Equal((level, "s|" + stream + "|" + key, channel, eventId, message, stream), (r.Level, r.Key, r.Channel, r.EventId, r.Message, r.Provider));
        Assert.Equal(new DateTime(2026, 3, 15, 1, 0, 0), r.TimeUtc);
        // A fresh stream reads back only as far as the initial lookback, in server time.
        Assert.Equal(new DateTime(2026, 3, 14, 13, 0, 0), fake.Last(query).Param<DateTime>("since"));

        // The checkpoint from the first read must carry the last id, so the second query asks only
        // for ids after it.
        await s.ReadAsync(Ctx(fake), first.NextCheckpoint, 10, default);
        Assert.Equal(row.Long(idColumn), fake.Last(query).Param<long>("after"));
        // Once a checkpoint exists, the time bound drops to SqlMin and the id alone decides where
        // reading resumes.
        Assert.Equal(SqlStreamContext.SqlMin, fake.Last(query).Param<DateTime>("since"));
    }

    [Theory]
    [InlineData(3, 3, 10L, true)]   // a full page below the ceiling: there may be more
    [InlineData(2, 3, 10L, false)]  // a short page: the end
    [InlineData(3, 3, 7L, false)]   // a full page that reached the ceiling
    public async Task IdCursorPagesUpToTheCeiling(int count, int max, long maxId, bool more)
    {
        // Ids start at 5, right after the saved id 4, so the last id is 4 + count: 7 for three
        // rows.
        var rows = Enumerable.Range(5, count).Select(i => SqlRow.Of(("id", (long)i))).ToArray();
        var fake = new FakeRunner().Rows("T.MaxId", SqlRow.Of(("max_id", maxId))).Rows("T", rows);
        // The mapper returns null for id 6, so that row counts as read but yields no record.
        var page = await IdCursor.ReadAsync(Ctx(fake), "T", "SELECT 1", "SELECT 2", 4, max, "id",
            r => r.Long("id") == 6 ? null : Ctx(fake).Record("T", Now, LogSeverity.Error, "m", "raw", "k"), default);

        // The dropped row shows that RowsRead and LastId count every row, while Records holds one
        // fewer.
        Assert.Equal((4L + count, more, count, count - 1), (page.LastId, page.More, page.RowsRead, page.Records.Count));
        // The page size and the ceiling both reach the page query as parameters "max" and "maxid".
        Assert.Equal((max, maxId), (fake.Last("T").Param<int>("max"), fake.Last("T").Param<long>("maxid")));
    }

    [Fact]
    public async Task IdCursorReadsNothingWhenNoIdPassedTheSavedOne()
    {
        // A ceiling equal to the saved id 4 means nothing new exists.
        var fake = new FakeRunner().Rows("T.MaxId", SqlRow.Of(("max_id", 4L)));
        var page = await IdCursor.ReadAsync(Ctx(fake), "T", "SELECT 1", "SELECT 2", 4, 10, "id", _ => null, default);
        Assert.Equal((4L, false, 0), (page.LastId, page.More, page.RowsRead));
        // Only the ".MaxId" query goes out; the page query is skipped entirely.
        Assert.DoesNotContain(fake.Sent, q => q.Name == "T");
    }

    /// <summary>
    /// A reachable server: the info query answers with edition and offset, and SsisLog yields one
    /// record, so another stream's failure can be seen against it.
    /// </summary>
    static FakeRunner Server(int engineEdition = 2) => new FakeRunner()
        .Rows(SqlServerSource.InfoQuery, SqlRow.Of(("MachineName", "SQL01"), ("ProductVersion", "15.0.4312.2"), ("EngineEdition", engineEdition), ("UtcOffsetMinutes", 60)))
        .Rows("SsisLog.Read.MaxId", SqlRow.Of(("max_id", 3L)))
        .Rows("SsisLog.Read", SqlRow.Of(("id", 3L), ("event_name", "OnError"), ("message", "boom")));

    /// <summary>
    /// The source reads its settings from SourceConfig, gets the fake through the factory, uses Now
    /// as its clock and keeps its catalogue in a unique temp folder.
    /// </summary>
    static SqlServerSource Source(FakeRunner fake, SqlStreams streams) => new(
        new SourceConfig { Id = "s", Kind = "SqlServer", Sql = { Instance = "SQL01", Streams = streams } }, fake, () => Now,
        new SqlMessageCatalog(Path.Combine(Path.GetTempPath(), "lt-sql-" + Guid.NewGuid().ToString("N"))));

    [Theory]
    [InlineData(SourceErrorKind.AccessDenied, "Error", "DatabaseMail: permission denied. Needs: SELECT on msdb.dbo.sysmail_log")]
    [InlineData(SourceErrorKind.Timeout, "Error", "DatabaseMail: DatabaseMail.Read.MaxId failed")]
    [InlineData(SourceErrorKind.NotFound, "Skipped", null)]
    public async Task OneFailingStreamLeavesTheOthersRunning(SourceErrorKind kind, string state, string? warning)
    {
        // Only DatabaseMail's ceiling query fails; SsisLog is answered normally.
        var fake = Server().Fails("DatabaseMail.Read.MaxId", kind);
        // A null checkpoint makes this a first read of every stream.
        var batch = await Source(fake, SqlStreams.DatabaseMail | SqlStreams.SsisLog).ReadAsync(null!, 100, default);

        Assert.Single(batch.Records);
        // Streams[0] is DatabaseMail: a denied or timed-out stream is an error with a warning,
        // while a missing object only skips it.
        Assert.Equal(state, batch.Streams[0].State);
        if (warning is null) Assert.Empty(batch.Warnings);
        else Assert.StartsWith(warning, Assert.Single(batch.Warnings));
    }

    [Theory]
    [InlineData(SourceErrorKind.Other, "DatabaseMail: DatabaseMail.Read.MaxId failed")] // every stream failed: the first failure
    [InlineData(SourceErrorKind.Unreachable, "SsisLog.Read.MaxId failed")]              // the server is gone: the batch fails at once
    public async Task BatchFailsWhenEveryStreamFailsOrTheServerIsGone(SourceErrorKind kind, string message)
    {
        // DatabaseMail always fails with Other, and SsisLog fails with the kind under test.
        var fake = Server().Fails("DatabaseMail.Read.MaxId", SourceErrorKind.Other).Fails("SsisLog.Read.MaxId", kind);
        // With Other on both, the first stream's failure is rethrown with its stream prefix;
        // Unreachable on SsisLog is rethrown with its plain message and kind.
        var e = await Assert.ThrowsAsync<SourceException>(() => Source(fake, SqlStreams.DatabaseMail | SqlStreams.SsisLog).ReadAsync(null!, 100, default));
        Assert.Equal((kind, message), (e.Kind, e.Message));
    }

    [Fact]
    public async Task AgentStreamIsSkippedOnExpress()
    {
        // Engine edition 4 is Express, so the agent stream is skipped without sending its queries,
        // and SsisLog still delivers its record.
        var batch = await Source(Server(engineEdition: 4), SqlStreams.AgentJobHistory | SqlStreams.SsisLog).ReadAsync(null!, 100, default);
        Assert.Equal(("Skipped", "Skipped: this edition (Express) has no SQL Server Agent"), (batch.Streams[0].State, batch.Streams[0].Message));
        Assert.Single(batch.Records);
    }

    [Theory]
    [InlineData(15, 2, true)]
    [InlineData(0, 2, true)]    // version not read: let through
    [InlineData(10, 2, false)]  // older than 2012
    [InlineData(15, 5, false)]  // Azure SQL Database
    public void CheckSupportedRefusesAzureAndOldVersions(int major, int engineEdition, bool ok)
    {
        // Any exception counts as a refusal; only its presence is checked.
        var e = Record.Exception(() => SqlServerSource.CheckSupported(Info(major, engineEdition)));
        Assert.Equal(ok, e is null);
    }

    /// <summary>
    /// Error 22004 maps by its text: a missing-file message is NotFound, any other text is Other.
    /// </summary>
    [Theory]
    [InlineData(-2, null, SourceErrorKind.Timeout)]
    [InlineData(10061, null, SourceErrorKind.Unreachable)]
    [InlineData(18456, null, SourceErrorKind.AccessDenied)]
    [InlineData(229, null, SourceErrorKind.AccessDenied)]
    [InlineData(208, null, SourceErrorKind.NotFound)]
    [InlineData(22004, "xp_readerrorlog() returned error 2, 'The system cannot find the file specified.'", SourceErrorKind.NotFound)]
    [InlineData(22004, "Failed to open loopback connection.", SourceErrorKind.Other)]
    [InlineData(8115, null, SourceErrorKind.Other)]
    public void ErrorNumbersMapToKinds(int number, string? message, SourceErrorKind kind)
        => Assert.Equal(kind, SqlErrorMapper.KindOf(number, message));

    [Fact]
    public void OtherFailuresMapByWhatTheyAre()
    {
        var passed = new SourceException(SourceErrorKind.NotFound, "x");
        // A SourceException passes through as the same instance, keeping its kind and message.
        Assert.Same(passed, SqlErrorMapper.Map(passed, "S", false));
        Assert.Equal(SourceErrorKind.Timeout, SqlErrorMapper.Map(new TimeoutException("t"), "S", false).Kind);
        Assert.Equal(SourceErrorKind.Unreachable, SqlErrorMapper.Map(new InvalidOperationException("lost", new SocketException()), "S", false).Kind);
        Assert.Equal(SourceErrorKind.Other, SqlErrorMapper.Map(new InvalidOperationException("odd"), "S", false).Kind);
        // The true flag marks a failure while connecting, and it becomes Unreachable; the CR/LF
        // and indent collapse into one space in the message.
        var connect = SqlErrorMapper.Map(new InvalidOperationException("no\r\n  route"), "S", true);
        Assert.Equal((SourceErrorKind.Unreachable, "Cannot reach SQL Server S: no route"), (connect.Kind, connect.Message));
        // Scrub trims the text, turns the newline into a space and masks the password value while
        // leaving User ID as is.
        Assert.Equal("Login failed; Password=***;User ID=x", SqlErrorMapper.Scrub(" Login failed;\nPassword=abc;User ID=x "));
    }

    [Fact]
    public async Task MessageCatalogSavesMapsHostsAndFinds()
    {
        var folder = Path.Combine(Path.GetTempPath(), "lt-msg-" + Guid.NewGuid().ToString("N"));
        var cat = new SqlMessageCatalog(folder);
        // One message row is enough to create a snapshot for this host.
        var fake = new FakeRunner().Rows(SqlMessageCatalog.QueryName, SqlRow.Of(("message_id", 18456), ("severity", 14), ("text", "Login failed for user '%.*ls'.")));
        // The alias is stored alongside the machine name from Info, so lookups work under either.
        await cat.EnsureAsync(fake, Info(), "alias", Now, default);
        // Fresh within a month: no second fetch, and an empty answer never replaces a snapshot.
        fake.Rows(SqlMessageCatalog.QueryName);
        await cat.EnsureAsync(fake, Info(), "alias", Now, default);
        Assert.Single(fake.Sent);

        // A new instance on the same folder proves the snapshot was written to disk, not just kept
        // in memory.
        var fresh = new SqlMessageCatalog(folder);
        // Host lookup ignores case: "ALIAS" finds the entry saved as "alias".
        Assert.True(fresh.Find("ALIAS", 18456) is { FromThisHost: true, Message.Severity: 14 });
        Assert.True(fresh.Find("SQL01", 18456) is { FromThisHost: true, Version: "15.0.4312.2" });
        // An unknown host still gets the message from another host's snapshot, flagged as not from
        // this host.
        Assert.True(fresh.Find("elsewhere", 18456) is { FromThisHost: false, Message: not null });
        Assert.True(fresh.Find("SQL01", 9) is { Message: null });
        // A folder with no snapshot gives no hit at all, not a hit with a null message.
        Assert.Null(new SqlMessageCatalog(folder + "-none").Find("SQL01", 18456));
    }

    [Fact]
    public void ExplainWordsTheHit()
    {
        var hit = new SqlMessageHit(new SqlMessage(18456, 14, "Login failed for user '%.*ls'."), "15.0", FromThisHost: false);
        // The hit comes from another server's catalogue and its severity of 14 differs from the
        // logged 20, so both facts are worded, and the %.*ls in the text brings a placeholder
        // note.
        var text = SqlMessageCatalog.Explain(hit, 18456, loggedSeverity: 20)!;
        Assert.Contains("another server's catalogue", text);
        Assert.Contains("raised with severity 20", text);
        Assert.Contains("Placeholders", text);
        // With no message text, id 50001 is worded as a user-defined message.
        Assert.Contains("user-defined", SqlMessageCatalog.Explain(hit with { Message = null }, 50001));
        // No hit means no explanation.
        Assert.Null(SqlMessageCatalog.Explain(null, 1));
    }
}
