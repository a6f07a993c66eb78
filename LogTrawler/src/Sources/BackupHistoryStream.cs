/*
 * Reads SQL Server's msdb backup history and restore history as log records through two id cursors
 * that share one checkpoint. Id tracks backupset.backup_set_id and Id2 tracks
 * restorehistory.restore_history_id. ReadAsync runs the backup query first, gives the restore
 * query the remaining row budget, and merges both pages into one result. MapBackup and MapRestore
 * turn each row into a readable body plus a raw key=value line. They drop rows older than the
 * since time only on a source's first read.
 */
namespace LogTrawler.Sources;

/// <summary>
/// Database backup history (msdb.dbo.backupset) and database restore history (msdb.dbo.restorehistory) as
/// records. These are the rows BACKUP/RESTORE write into msdb for backups taken through SQL Server.
/// Checkpoint: highest delivered backupset.backup_set_id (Id) + highest restorehistory.restore_history_id
/// (Id2) - both tables are written once per operation and never updated, so max-id is exhaustive (no
/// lookback needed, every row is its own delivered row). A source first seen this way reads recent
/// history only. Needs read access to those msdb tables.
/// Backup records are stamped with the backup's finish time (its start time when the finish is missing);
/// a backup marked damaged lands as Warning, otherwise Information. Restore outcomes land as
/// Information - there is no failure signal in restorehistory.
/// </summary>
internal sealed class BackupHistoryStream : SqlStream {
    /// <summary>
    /// Query names handed to IdCursor.ReadAsync, one per cursor, together with the matching SQL
    /// text and ceiling query.
    /// </summary>
    internal const string BackupQuery = "BackupHistory.Backups";
    internal const string RestoreQuery = "BackupHistory.Restores";
    public override SqlStreams Id => SqlStreams.BackupHistory;

    public override string RequiredPermission(SqlServerInfo info)
        => "SELECT on msdb.dbo.backupset, backupmediafamily and restorehistory (or db_datareader in msdb; the script Grant_LogTrawler_SqlReadAccess.sql grants just these)";

    private const string BackupMaxIdSql = "SELECT MAX(backup_set_id) AS max_id FROM msdb.dbo.backupset";
    private const string RestoreMaxIdSql = "SELECT MAX(restore_history_id) AS max_id FROM msdb.dbo.restorehistory";

    private const string BackupSql = """

        SELECT TOP (@max) b.backup_set_id, b.database_name, b.type, b.backup_start_date, b.backup_finish_date, b.backup_size, b.compressed_backup_size,
               b.is_copy_only, b.is_damaged, b.user_name, b.server_name, b.recovery_model, b.has_backup_checksums,
               STUFF((SELECT N', ' + m.physical_device_name FROM msdb.dbo.backupmediafamily AS m WHERE m.media_set_id = b.media_set_id ORDER BY m.family_sequence_number FOR XML PATH(N''), TYPE).value(N'.', N'nvarchar(max)'), 1, 2, N'') AS physical_paths
        FROM msdb.dbo.backupset AS b
        WHERE b.backup_set_id > @after AND b.backup_set_id <= @maxid AND (b.backup_finish_date IS NULL OR b.backup_finish_date >= @since)
        ORDER BY b.backup_set_id
        """;

    /// <summary>
    /// The LEFT JOIN keeps a restore whose backupset row is gone, and its source columns then come
    /// back null.
    /// </summary>
    private const string RestoreSql = """

        SELECT TOP (@max) r.restore_history_id, r.restore_date, r.destination_database_name, r.user_name, r.backup_set_id, r.restore_type,
               r.[replace] AS replace_used, r.recovery, r.restart, r.stop_at,
               bs.database_name AS source_database, bs.type AS backup_type, bs.backup_start_date, bs.backup_finish_date, bs.server_name
        FROM msdb.dbo.restorehistory AS r
        LEFT JOIN msdb.dbo.backupset AS bs ON bs.backup_set_id = r.backup_set_id
        WHERE r.restore_history_id > @after AND r.restore_history_id <= @maxid AND (r.restore_date IS NULL OR r.restore_date >= @since)
        ORDER BY r.restore_history_id
        """;

    public override async Task<SqlStreamResult> ReadAsync(SqlStreamContext ctx, string? checkpointJson, int max, CancellationToken ct) {
        // No checkpoint means a first read, and only then is a since time handed to the mappers.
        IdCheckpoint? cp = ParseCp<IdCheckpoint>(checkpointJson);
        // A fresh source (no checkpoint) shows recent history rather than everything; once delivered both directions are max-id.
        DateTime? sinceUtc = cp is null ? ctx.SinceUtc : null;
        var records = new List<LogRecord>();
        IdCursor.Page backups = await IdCursor.ReadAsync(ctx, BackupQuery, BackupSql, BackupMaxIdSql, cp?.Id ?? 0, max, "backup_set_id", r => MapBackup(ctx, r, sinceUtc), ct);
        records.AddRange(backups.Records);
        // Restores get whatever budget the backups left, but at least one row, so they still
        // advance when backups fill the page. For example, with max 500, 120 backup rows leave
        // 380, while 500 backup rows leave 1.
        int restoreMax = Math.Max(1, max - backups.RowsRead);
        IdCursor.Page restores = await IdCursor.ReadAsync(ctx, RestoreQuery, RestoreSql, RestoreMaxIdSql, cp?.Id2 ?? 0, restoreMax, "restore_history_id", r => MapRestore(ctx, r, sinceUtc), ct);
        records.AddRange(restores.Records);
        // A new token is written when either cursor moved past its stored id. It carries both last
        // ids, so one table's progress is saved together with the other's.
        bool advanced = backups.LastId > (cp?.Id ?? 0) || restores.LastId > (cp?.Id2 ?? 0);
        string? newToken = advanced ? Ser(new IdCheckpoint { Id = backups.LastId, Id2 = restores.LastId }) : null;
        // The result reports more when either cursor has more rows waiting.
        return new SqlStreamResult(records, newToken, backups.More || restores.More);
    }

    /// <summary>SQL type code in backupset.type to the word an operator recognises ('D','I','L','F','G','P','Q').</summary>
    internal static string TypeName(string? t) => (t ?? "").ToUpperInvariant() switch {
        "D" => "full",
        "I" => "differential",
        "L" => "log",
        "F" => "file or filegroup",
        "G" => "differential file",
        "P" => "partial",
        "Q" => "differential partial",
        "" => "unknown type",
        var other => "type " + other,
    };

    internal static LogRecord? MapBackup(SqlStreamContext ctx, SqlRow r, DateTime? sinceUtc) {
        // A missing finish time falls back to the start time, and the timestamp and since check
        // then use the start. With neither time, the record takes the current time and is never
        // dropped.
        DateTime? finished = r.Time("backup_finish_date") ?? r.Time("backup_start_date");
        DateTime? started = r.Time("backup_start_date");
        DateTime tsUtc = finished.HasValue ? ctx.Info.ToUtc(finished.Value) : ctx.NowUtc;
        // Only a dated row stamped before the first-read since time is discarded, and returning
        // null skips it.
        if (sinceUtc is { } since && finished is not null && tsUtc < since) return null;
        string db = r.Str("database_name") ?? "?";
        string type = TypeName(r.Str("type"));
        string size = IdCursor.Size(r.Long("backup_size"));
        // The compressed size is added only when it is positive and differs from backup_size.
        string compressed = r.Long("compressed_backup_size") is > 0 and var cb && cb != r.Long("backup_size") ? " (compressed " + IdCursor.Size(cb) + ")" : "";
        // The duration shows only when both times exist and the finish is not before the start.
        string duration = started is { } s && finished is { } f && f >= s ? $" in {f - s:hh\\:mm\\:ss}" : "";
        string? paths = r.Str("physical_paths");
        bool damaged = r.Bool("is_damaged");
        bool copyOnly = r.Bool("is_copy_only");
        string body = $"Backup of database '{db}' ({type}{(copyOnly ? ", copy-only" : "")}) {(damaged ? "is marked damaged" : "completed")}: {size}{compressed}{duration}" + (string.IsNullOrEmpty(paths) ? "" : " to " + paths);
        string raw = $"backup_set_id={r.Long("backup_set_id")}; database={db}; type={r.Str("type")}; started={started:yyyy-MM-dd HH:mm:ss}; finished={finished:yyyy-MM-dd HH:mm:ss}; " +
                     $"size={r.Long("backup_size")}; compressed={r.Long("compressed_backup_size")}; copy_only={copyOnly}; damaged={damaged}; checksum={r.Bool("has_backup_checksums")}; " +
                     $"recovery_model={r.Str("recovery_model")}; user={r.Str("user_name")}; server={r.Str("server_name")}; paths={paths}";
        // The backup| and restore| prefixes keep the two id spaces apart, since the same number
        // can occur in both tables.
        return ctx.Record("BackupHistory", tsUtc, damaged ? LogSeverity.Warning : LogSeverity.Information, body, raw, keyPart: "backup|" + r.Long("backup_set_id"), channel: db);
    }

    internal static LogRecord? MapRestore(SqlStreamContext ctx, SqlRow r, DateTime? sinceUtc) {
        DateTime? started = r.Time("restore_date");
        DateTime tsUtc = started.HasValue ? ctx.Info.ToUtc(started.Value) : ctx.NowUtc;
        // The same rule as for backups applies: an undated restore uses the current time and is
        // kept.
        if (sinceUtc is { } since && started is not null && tsUtc < since) return null;
        string dest = r.Str("destination_database_name") ?? "?";
        // A null restore type, or any letter not listed, reads as plain 'restore'.
        string type = (r.Str("restore_type") ?? "").ToUpperInvariant() switch { "D" => "database", "F" => "file", "G" => "filegroup", "I" => "differential", "L" => "log", "V" => "verify-only", _ => "restore" };
        string? source = r.Str("source_database");
        string body = $"Restore ({type}) into database '{dest}'" + (string.IsNullOrEmpty(source) ? "" : " from a backup of '" + source + "'") + (r.Bool("replace_used") ? ", WITH REPLACE" : "") + (r.Time("stop_at") is { } stop ? $", stopped at {stop:yyyy-MM-dd HH:mm:ss}" : "") + (string.IsNullOrEmpty(r.Str("user_name")) ? "" : ", by " + r.Str("user_name"));
        string raw = $"restore_history_id={r.Long("restore_history_id")}; destination={dest}; source={source}; backup_set_id={r.Long("backup_set_id")}; restore_type={r.Str("restore_type")}; " +
                     $"replace={r.Bool("replace_used")}; recovery={r.Bool("recovery")}; restart={r.Bool("restart")}; backup_finished={r.Time("backup_finish_date"):yyyy-MM-dd HH:mm:ss}; user={r.Str("user_name")}";
        // The level is fixed at Information, since no row column here is read as an outcome.
        return ctx.Record("BackupHistory", tsUtc, LogSeverity.Information, body, raw, keyPart: "restore|" + r.Long("restore_history_id"), channel: dest);
    }
}
