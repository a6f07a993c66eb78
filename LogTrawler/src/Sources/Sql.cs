namespace LogTrawler.Sources;

/// <summary>One row of an answer. <c>null</c> covers both SQL NULL and a missing column.</summary>
public sealed class SqlRow
{
    private readonly Dictionary<string, object?> _values;

    public SqlRow(IEnumerable<KeyValuePair<string, object?>> values)
    {
        _values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in values)
            _values[kv.Key] = kv.Value is DBNull ? null : kv.Value;
    }

    public static SqlRow Of(params (string Column, object? Value)[] values)
        => new(values.Select(v => new KeyValuePair<string, object?>(v.Column, v.Value)));

    public IEnumerable<string> Columns => _values.Keys;
    public bool Has(string name) => _values.ContainsKey(name);

    public object? this[string name]
        => _values.TryGetValue(name, out var v) ? v : null;

    /// <summary>
    /// Numbers and dates are formatted with the invariant culture, so the text does not change with
    /// the machine's locale.
    /// </summary>
    public string? Str(string name) => this[name] switch
    {
        null => null,
        string s => s,
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        var o => o.ToString(),
    };

    /// <summary>Null for NULL and for an unparsable string.</summary>
    public long? Long(string name) => this[name] switch
    {
        null => null,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null,
        var o => Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The value is clamped rather than wrapped: 5_000_000_000 becomes int.MaxValue, not a negative
    /// number.
    /// </summary>
    public int? Int(string name) => Long(name) is { } n ? (int)Math.Clamp(n, int.MinValue, int.MaxValue) : null;
    public bool Bool(string name) => this[name] switch
    {
        null => false,
        bool b => b,
        string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
        var o => Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture) != 0,
    };

    /// <summary>
    /// A DateTime is returned as stored, with whatever Kind it carries; only DateTimeOffset values
    /// are normalised to UTC. Any other type yields null.
    /// </summary>
    public DateTime? Time(string name) => this[name] switch
    {
        null => null,
        DateTime d => d,
        DateTimeOffset o => o.UtcDateTime,
        string s => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null,
        _ => null,
    };

    public override string ToString()
        => string.Join(", ", _values.Select(kv => $"{kv.Key}={kv.Value}"));
}

/// <summary>A query result. Small by design — queries cap their own row count.</summary>
public sealed class SqlRows : List<SqlRow>
{
    public SqlRows() { }
    public SqlRows(IEnumerable<SqlRow> rows) : base(rows) { }

    /// <summary>True when the query hit its <c>MaxRows</c> cap and the answer is incomplete.</summary>
    public bool Truncated { get; init; }
}

/// <summary>
/// One named, known-bounded query. Parameters are SQL parameters, passed alongside
/// <see cref="Sql"/>.
/// </summary>
public sealed record SqlQuery(
    string Name,
    string Sql,
    IReadOnlyDictionary<string, object?>? Parameters = null,
    int MaxRows = 0)
{
    /// <summary>Fetch one parameter, or default if it was not supplied.</summary>
    public T? Param<T>(string name)
        => Parameters is not null && Parameters.TryGetValue(name, out var v) && v is T t ? t : default;

    /// <summary>
    /// The ToDictionary call throws on two names that differ only in case.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> P(params (string Name, object? Value)[] values)
        => values.ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
}
