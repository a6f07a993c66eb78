/*
 * Positional record of Time, Proc, Text, Level, Hash, Ord and two optional hashes.
 */
namespace LogTrawler.Sources;
internal sealed record ErrRow(DateTime Time, string Proc, string Text, int Level, string Hash, int Ord, string? LegacyHash = null, string? RawHash = null);
