// Stand-in for SQL Server, which can't be had here; compiled into LogTrawler when not building on
// Windows. Each query is answered by its name (SqlQuery.Name) with the rows a JSON file gives for
// that name: { "Server.Info": [ { "MachineName": "SQL01", ... } ], "DatabaseMail.Read": [ ... ] }.
// Strings, numbers, booleans and null come back as such, ISO times as DateTime; MaxRows and
// Truncated are honoured; a name the file lacks fails as NotFound. The file is read when a runner
// is created, so it can change between polls. Hand it in where the code takes a factory.
using System.Text.Json;

namespace LogTrawler.Sources;

public sealed class JsonSqlQueryRunnerFactory : ISqlQueryRunnerFactory
{
    private readonly string _path;

    public JsonSqlQueryRunnerFactory(string path) => _path = path;

    public ISqlQueryRunner Create(SqlServerSettings settings)
    {
        if (!File.Exists(_path))
            throw new SourceException(SourceErrorKind.Unreachable, $"Cannot reach SQL Server {settings.Instance}: the stand-in file {_path} does not exist.");
        using var doc = JsonDocument.Parse(File.ReadAllText(_path));
        var answers = new Dictionary<string, List<SqlRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in doc.RootElement.EnumerateObject())
            answers[q.Name] = q.Value.EnumerateArray()
                .Select(r => new SqlRow(r.EnumerateObject().Select(c => new KeyValuePair<string, object?>(c.Name, Value(c.Value)))))
                .ToList();
        return new Runner(answers);
    }

    private static object? Value(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.TryGetInt64(out var n) ? n : v.GetDecimal(),
        JsonValueKind.String => v.TryGetDateTime(out var t) ? t : v.GetString(),
        _ => v.GetRawText(),
    };

    private sealed class Runner(Dictionary<string, List<SqlRow>> answers) : ISqlQueryRunner
    {
        public Task<SqlRows> QueryAsync(SqlQuery query, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            SqlGuard.EnsureReadOnly(query);
            if (!answers.TryGetValue(query.Name, out var rows))
                throw new SourceException(SourceErrorKind.NotFound, $"The stand-in has no rows for the query {query.Name}.");
            bool cut = query.MaxRows > 0 && rows.Count > query.MaxRows;
            return Task.FromResult(new SqlRows(cut ? rows.Take(query.MaxRows) : rows) { Truncated = cut });
        }

        public void Dispose() { }
    }
}
