/*
 * Reads log records from one SQL Server instance by running a fixed, flag-selected list of streams
 * in turn within a shared record budget. Each call checks the settings, resumes the JSON
 * checkpoint only if it was written for the same instance, queries server information and rejects
 * unsupported servers. It then reads each stream, storing each stream's state under its name in
 * the checkpoint. ReadAsync returns a health line per stream and, at most every few hours,
 * refreshes the sys.messages copy. The dictionaries and timer fields keep throttling state in
 * memory only, so throttling starts over whenever a new SqlServerSource is built.
 */
using System.IO;
using System.Text.Json;

namespace LogTrawler.Sources;

public sealed class SqlServerSource:ILogSource{
private readonly SourceConfig _config;private readonly ISqlQueryRunnerFactory _factory;private readonly Func<DateTime> _clock;
private readonly List<SqlStream> _streams;
// when each stream ran last and if it ended with rows left over
private readonly Dictionary<string,(DateTime At,bool More)> _lastRun=new();
/// <summary>The outcome the stream had when it last ran, for the rounds it is held back.</summary>
private readonly Dictionary<string,(string State,string Message)> _lastOutcome=new();
/// <summary>When the copy of sys.messages is next refreshed: six hours after an attempt, one hour after a failed one.</summary>
private DateTime _messagesNextCheck=DateTime.MinValue;
private readonly SqlMessageCatalog _messages;

public SqlServerSource(SourceConfig config,ISqlQueryRunnerFactory factory,Func<DateTime>? clock=null,SqlMessageCatalog? messages=null){
 // The stream list is fixed here from the flags, so later changes to the stream flags take effect
 // only in a new instance.
 _config=config;_factory=factory;_clock=clock??(()=>DateTime.UtcNow);_streams=BuildStreams(config.Sql.Streams);
_messages=messages??new SqlMessageCatalog(null);}

public string SourceId=>_config.Id;public string Name=>_config.Name;public string Kind=>SourceKinds.SqlServer;

/// <summary>Which streams are switched on, in a fixed order (the health lines use that order).</summary>
internal static List<SqlStream> BuildStreams(SqlStreams flags)=>new SqlStream[]{
 new ErrorLogStream(false),new ErrorLogStream(true),new AgentJobHistoryStream(),new BackupHistoryStream(),new DatabaseMailStream(),new DefaultTraceStream(),
 new XeFileStream(false),new XeFileStream(true),new AuditFilesStream(),new SsisLogStream()
}.Where(s=>flags.HasFlag(s.Id)).ToList();

/// <summary>A checkpoint recorded for another instance must not be resumed against this one.</summary>
private string InstanceKey=>_config.Sql.Instance.Trim().ToLowerInvariant();

/// <summary>
/// maxRecords is one budget shared by all streams in list order, so earlier streams are read first
/// and later ones may wait for the next round.
/// </summary>
public async Task<SourceBatch> ReadAsync(string? checkpoint,int maxRecords,CancellationToken ct){
 SqlServerSettings s=_config.Sql;
 if(string.IsNullOrWhiteSpace(s.Instance))throw new SourceException(SourceErrorKind.Other,"No SQL Server instance is set for this source.");
 if(_streams.Count==0)throw new SourceException(SourceErrorKind.Other,"No SQL Server streams are switched on for this source.");
 DateTime now=_clock();

 SqlSourceCheckpoint cp=Deserialize(checkpoint);
 if(cp!=null&&cp.Instance!=InstanceKey)cp=null; // a checkpoint of another instance: start over
 // original is kept only for a resumed checkpoint; after a discard it is null, so the new
 // checkpoint is always returned.
 string? original=cp==null?null:checkpoint;
 cp??=new SqlSourceCheckpoint{Instance=InstanceKey};

 using ISqlQueryRunner runner=_factory.Create(s);
 SqlServerInfo info=await GetInfoAsync(runner,ct);
 CheckSupported(info);

 // The host the records are attributed to: the configured host wins; otherwise the machine name the server reports.
 SqlStreamContext ctx=new(){Runner=runner,Info=info,Settings=s,SourceId=_config.Id,
  Host=!string.IsNullOrWhiteSpace(_config.Host)?_config.Host.Trim():info.HostName,NowUtc=now};

 List<LogRecord> records=[];List<StreamStatus> health=[];List<string> warnings=[];
 bool more=false;int ran=0,failed=0;SourceException? firstFailure=null;

 foreach(SqlStream stream in _streams){
  ct.ThrowIfCancellationRequested();
  // one health line per stream, in fixed order
  StreamStatus line=new(){Stream=stream.Name};health.Add(line);

  string? unavailable=stream.UnavailableReason(info,s);
  if(unavailable!=null){line.State="Skipped";line.Message="Skipped: "+unavailable;continue;}
  // A stream is held back only if it has a minimum interval, has run before and did not end with
  // rows left. Example: interval 15 min, last read 10:00, now 10:05: held back, next read in 600
  // s.
  if(stream.MinInterval>TimeSpan.Zero&&_lastRun.TryGetValue(stream.Name,out var last)&&!last.More&&now-last.At<stream.MinInterval){
   // held back: repeat what the stream said when it was last read
   string early="Read at most every "+(int)stream.MinInterval.TotalMinutes+" minutes; next read in "+
    Math.Max(1,(int)(stream.MinInterval-(now-last.At)).TotalSeconds)+" s.";
   // If no outcome was stored, kept is default and its Message is null, so only the waiting text
   // is shown.
   bool had=_lastOutcome.TryGetValue(stream.Name,out var kept);
   // A stored error is added to the warnings again while the stream is held back, but it does not
   // count toward failed.
   if(had&&(kept.State=="Error"||kept.State=="Skipped")){line.State=kept.State;line.Message=kept.Message+" ("+early+")";if(kept.State=="Error"&&kept.Message!=null)warnings.Add(kept.Message);continue;}
   line.State="Ok";line.Message=kept.Message is{Length:>0}?kept.Message+" "+early:early;continue;}
  int stillLeft=maxRecords-records.Count;
  // Once the budget is used up, every remaining stream is marked Pending and more is set, so the
  // caller asks again.
  if(stillLeft<=0){line.State="Pending";line.Message="Waiting: the batch is full, this stream is read in the next round.";more=true;continue;}

  // ranBefore lets the two skip paths undo this count, so skips never make the batch fail.
  int ranBefore=ran++;
  // recorded before the read, with the time before the read
  _lastRun[stream.Name]=(now,false);
  try{
   // With no stored state the element is default (Undefined) and the stream gets null, meaning a
   // fresh start.
   cp.Streams.TryGetValue(stream.Name,out JsonElement state);
   SqlStreamResult result=await stream.ReadAsync(ctx,state.ValueKind==JsonValueKind.Undefined?null:state.GetRawText(),stillLeft,ct);
   records.AddRange(result.Records);
   // A null NextCheckpoint keeps the stored state. Clone is needed because the parsed document is
   // disposed at the end of the using.
   if(result.NextCheckpoint!=null)using(JsonDocument j=JsonDocument.Parse(result.NextCheckpoint))cp.Streams[stream.Name]=j.RootElement.Clone();
   more|=result.HasMore;
   _lastRun[stream.Name]=(now,result.HasMore);
   line.State="Ok";line.Message=result.Note;line.LastOkUtc=now;line.RecordsLastPoll=result.Records.Count;
  }
  catch(OperationCanceledException){_lastRun.Remove(stream.Name);throw;}catch(SqlStreamSkippedException e){line.State="Skipped";line.Message="Skipped: "+e.Message;ran=ranBefore; // not counted as a round that ran
  }catch(SourceException e) when(e.Kind==SourceErrorKind.Unreachable){_lastRun.Remove(stream.Name);throw;} // the instance itself: the batch fails
  catch(SourceException e) when(e.Kind==SourceErrorKind.NotFound){line.State="Skipped";line.Message="Skipped: not available on this server ("+e.Message+")";ran=ranBefore;} // missing on this build: not counted as a round that ran
  catch(SourceException e){SourceException ex=e.Kind==SourceErrorKind.AccessDenied
    ?new SourceException(SourceErrorKind.AccessDenied,$"{stream.Name}: permission denied. Needs: {stream.RequiredPermission(info)}. SQL Server said: {e.Message}",e)
    :new SourceException(e.Kind,$"{stream.Name}: {e.Message}",e);
   Fail(line,ex,warnings,ref failed,ref firstFailure);
  }catch(Exception e){Fail(line,new SourceException(SourceErrorKind.Other,$"{stream.Name}: {e.GetType().Name}: {SqlErrorMapper.Scrub(e.Message)}",e),warnings,ref failed,ref firstFailure);}
  // Every path that reaches this line has set State and Message. The pair is replayed when the
  // stream is held back.
  _lastOutcome[stream.Name]=(line.State!,line.Message!);
 }
 // Example: three streams ran and all three failed, so the first failure is thrown. If one ran and
 // succeeded, or none ran at all, the batch is returned with warnings.
 if(ran>0&&failed==ran&&firstFailure!=null)throw firstFailure; // every stream that ran failed: the batch fails

 if(now>=_messagesNextCheck){
  // The six-hour wait is set before the attempt, so a cancelled refresh is not retried for six
  // hours.
  _messagesNextCheck=now+TimeSpan.FromHours(6);
  try{await _messages.EnsureAsync(runner,info,ctx.Host,now,ct);}
  catch(OperationCanceledException){throw;}
  catch(Exception e){
   _messagesNextCheck=now+TimeSpan.FromHours(1); // retry sooner after a failure
   Serilog.Log.Warning("Source {Name}: could not refresh the sys.messages copy for error explanations ({Folder}): {Message}",
    Name,_messages.Folder,SqlErrorMapper.Scrub(e.Message));
  }}

 string? nextCp=Serialize(cp);
 // The checkpoint is compared as a string: when nothing changed it returns null, and a resumed one
 // that serializes differently is returned even if its content is the same.
 return new SourceBatch{Records=records,NextCheckpoint=nextCp==original?null:nextCp,HasMore=more,Warnings=warnings,Streams=health};
}

private static void Fail(StreamStatus line,SourceException ex,List<string> warnings,ref int failed,ref SourceException? first){
 // Only the first failure is kept, for the all-failed check after the loop.
 line.State="Error";line.Message=ex.Message;warnings.Add(ex.Message);failed++;first??=ex;}

internal const string InfoQuery="Server.Info";
/// <summary>
/// The UTC offset is given in minutes, from DATEPART(TZOFFSET, ...), and is read together with the
/// server's local time.
/// </summary>
internal const string InfoSql="\r\nSELECT CAST(SERVERPROPERTY('MachineName') AS nvarchar(128)) AS MachineName,"+
 "\r\n       CAST(SERVERPROPERTY('InstanceName') AS nvarchar(128)) AS InstanceName,"+
 "\r\n       CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(20)) AS ProductMajorVersion,"+
 "\r\n       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)) AS ProductVersion,"+
 "\r\n       CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition,"+
 "\r\n       CAST(SERVERPROPERTY('EngineEdition') AS int) AS EngineEdition,"+
 "\r\n       CAST(ISNULL(SERVERPROPERTY('IsHadrEnabled'), 0) AS int) AS IsHadrEnabled,"+
 "\r\n       CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260)) AS ErrorLogFileName,"+
 "\r\n       DATEPART(TZOFFSET, SYSDATETIMEOFFSET()) AS UtcOffsetMinutes,"+
 "\r\n       GETDATE() AS ServerNow";

private static async Task<SqlServerInfo> GetInfoAsync(ISqlQueryRunner runner,CancellationToken ct){
 SqlRows rows=await runner.QueryAsync(new SqlQuery(InfoQuery,InfoSql),ct);
 // No row at all is reported as an error rather than treated as an empty version.
 if(rows.Count==0)throw new SourceException(SourceErrorKind.Other,"The server returned no version information.");
 return SqlServerInfo.FromRow(rows[0]);
}

/// <summary>Azure and versions older than 2012 are out of scope.</summary>
internal static void CheckSupported(SqlServerInfo info){
 if(info.IsAzure)throw new SourceException(SourceErrorKind.Other,info.Edition+" is not supported: Azure SQL Database, Managed Instance and Synapse are out of scope (no xp_readerrorlog, no local XE files).");
 int major=info.Major;
 // A major version of 0 passes this check. Example: major 10 is rejected and 11 is accepted.
 if(major>0&&major<11)throw new SourceException(SourceErrorKind.Other,"SQL Server "+info.Version+" is older than SQL Server 2012, which is the oldest version supported.");
}

/// <summary>
/// Every exception is caught and turned into a failed result, including cancellation, so callers
/// always get a message.
/// </summary>
public async Task<SourceTestResult> TestAsync(CancellationToken ct){
 try{
  if(string.IsNullOrWhiteSpace(_config.Sql.Instance))return new SourceTestResult(false,"No SQL Server instance is set.");
  using ISqlQueryRunner runner=_factory.Create(_config.Sql);
  SqlServerInfo info=await GetInfoAsync(runner,ct);
  CheckSupported(info);
  List<string> ready=_streams.Where(x=>x.UnavailableReason(info,_config.Sql)==null).Select(x=>x.Name).ToList();
  // UnavailableReason is called again here for every stream, once more than on the line above.
  List<string> skipped=_streams.Select(x=>(x.Name,reason:x.UnavailableReason(info,_config.Sql))).Where(x=>x.reason!=null).Select(x=>x.Name+" ("+x.reason+")").ToList();
  string msg=$"Connected to {info.HostName}: {info.Describe()}. Streams that can run: {(ready.Count==0?"none":string.Join(", ",ready))}.";
  if(skipped.Count>0)msg+=" Skipped: "+string.Join("; ",skipped)+".";
  return new SourceTestResult(true,msg);
 }catch(SourceException ex){return new SourceTestResult(false,ex.Message);}
 catch(OperationCanceledException){return new SourceTestResult(false,"Cancelled.");}
 catch(Exception ex){return new SourceTestResult(false,SqlErrorMapper.Scrub(ex.Message));}
}

private static readonly JsonSerializerOptions Json=new(){WriteIndented=false};

private static SqlSourceCheckpoint? Deserialize(string? json)
 =>string.IsNullOrWhiteSpace(json)?null:TryParse<SqlSourceCheckpoint>(json);

/// <summary>
/// Malformed JSON yields null, which makes ReadAsync start over with a fresh checkpoint instead of
/// failing.
/// </summary>
private static T? TryParse<T>(string json){try{return JsonSerializer.Deserialize<T>(json,Json);}catch(JsonException){return default;}}

private static string Serialize(SqlSourceCheckpoint cp)=>JsonSerializer.Serialize(cp,Json);

}
