using System.Text.Json;

namespace LogTrawler.Sources;

/// <summary>
/// The error-log source checkpoint: the file state, the last timestamp and its same-timestamp position, the multi-line carry
/// (<see cref="SqlErrCarry"/>) and the spare-copy edge (<see cref="Sp"/>, <see cref="Es"/>, <see cref="Ed"/>).
/// </summary>
internal sealed class ErrorLogCheckpoint
{
    public int V { get; set; } = 1;
    public long T { get; set; }
    public int N { get; set; }
    public string? H { get; set; }
    public SqlErrCarry? Carry { get; set; }
    public long? Sp { get; set; }
    public ErrorLogFileState? F { get; set; }
    public long? Es { get; set; }
    public string? Ed { get; set; }
    /// <summary>
    /// Copies every field but replaces only the file state and the spare-copy edge.
    /// </summary>
    public ErrorLogCheckpoint With(ErrorLogFileState f, long? es, string? ed) => new() { V = V, T = T, N = N, H = H, Carry = Carry, Sp = Sp, F = f, Es = es, Ed = ed };
}
