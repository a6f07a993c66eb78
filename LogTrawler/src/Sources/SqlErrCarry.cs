/*
 * Declares a mutable four-value holder and a readonly result pairing a severity, an optional event
 * id and an optional holder.
 */
namespace LogTrawler.Sources
{
    public sealed class SqlErrCarry
    {
        public long Num { get; set; }
        public int Sev { get; set; }
        public long Ticks { get; set; }
        /// <summary>
        /// Proc starts as an empty string, never null, until a caller sets it.
        /// </summary>
        public string Proc { get; set; } = "";
    }

    public readonly record struct SqlErrInterpretation(LogSeverity Level, long? EventId, SqlErrCarry? Carry);
}
