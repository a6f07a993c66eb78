namespace LogTrawler.Sources;

/// <summary>Summary of an Event Log channel.</summary>
/// <remarks>
/// <c>EventLogReader.LogStatus</c> is unusable here: it opens the log file for reading, which a writing
/// process (Schannel, many services) denies with 0x80070020 even though record enumeration works.
/// <c>LogInformation</c> (from <c>EvtGetLogInformation</c>) reports the same ids without touching the
/// file, and also handles analytic/debug channels cleanly.
/// </remarks>
public sealed record EventChannelInfo(long? OldestRecordId, long? NewestRecordId, long? RecordCount);
