/*
 * Immutable record of one read event's fields, several of them optional.
 */
namespace LogTrawler.Sources;

public sealed record RawEvent(
    long RecordId, DateTime TimeUtc,
    int? Level, long? Keywords, int EventId,
    string? Provider, string? Machine, string? Message, string? Xml);
