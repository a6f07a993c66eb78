using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace LogTrawler.Sources;

/// <summary>
/// XEvents travel as XML: sys.fn_xe_file_target_read_file returns one event_data per row and sys.dm_xe_session_targets.target_data
/// keeps a ring buffer of them. Parse once, then read data elements and actions by their (case-insensitive) names.
/// </summary>
internal sealed class XeEvent{
public string Name{get;private init;}=""; // event name: error_reported, xml_deadlock_report, blocked_process_report, ...
public DateTime TimeUtc{get;private init;}
public XElement Root{get;private init;}=new("event");

/// <summary>
/// Returns null for empty or malformed XML, and also when the reader has no root element.
/// </summary>
public static XeEvent? TryParse(string xml){
 if(string.IsNullOrWhiteSpace(xml))return null;
 try{
  // no DTDs and no external entities
  XmlReaderSettings rs=new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null};
  using XmlReader r=XmlReader.Create(new StringReader(xml),rs);
  XElement? root=XDocument.Load(r).Root;
  if(root==null)return null;
  return new XeEvent{Name=(string?)root.Attribute("name")??"",
   TimeUtc=DateTime.SpecifyKind(DateTimeOffset.TryParse((string?)root.Attribute("timestamp"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var ts)?ts.UtcDateTime:DateTime.MinValue,DateTimeKind.Utc),
   Root=root};
 }catch(XmlException){return null;} // one unparseable event does not cost the whole pass
}

/// <summary>The data element with this name (case-insensitive).</summary>
private XElement? Data(string name)
 =>Root.Elements("data").FirstOrDefault(d=>string.Equals((string?)d.Attribute("name"),name,StringComparison.OrdinalIgnoreCase));

/// <summary>The data value (value child).</summary>
public string? Value(string name)=>Data(name)?.Element("value")?.Value;

/// <summary>The map description (text child) when there is one, otherwise the raw value.</summary>
public string? Text(string name){string? t=Data(name)?.Element("text")?.Value;return string.IsNullOrEmpty(t)?Value(name):t;}

/// <summary>An action value (sql_text, client_hostname, database_name, ...).</summary>
public string? Action(string name)
 =>Root.Elements("action").FirstOrDefault(a=>string.Equals((string?)a.Attribute("name"),name,StringComparison.OrdinalIgnoreCase))?.Element("value")?.Value;

/// <summary>
/// Null when the value is missing or not an integer, for example "12.5" or "abc".
/// </summary>
public long? Long(string name)=>long.TryParse(Value(name),NumberStyles.Integer,CultureInfo.InvariantCulture,out long v)?v:null;

/// <summary>A one-line summary: data values as name=value, at most maxPairs, without id, timestamp, long values or XML.</summary>
public string Summarize(int maxPairs=8){
 List<string> pairs=[];
 foreach(XElement d in Root.Elements("data")){
  string? name=(string?)d.Attribute("name");
  // The map text is preferred over the raw value, the same as Text().
  string? val=d.Element("text")?.Value;if(string.IsNullOrEmpty(val))val=d.Element("value")?.Value;
  if(string.IsNullOrWhiteSpace(name)||name=="id"||name=="timestamp")continue;
  // Empty values, values over 200 characters and embedded XML are left out so the summary stays
  // one line.
  if(string.IsNullOrWhiteSpace(val)||val.Length>200||val.TrimStart().StartsWith('<'))continue;
  pairs.Add(name+"="+val.Trim());if(pairs.Count>=maxPairs)break;
 }
 return string.Join(", ",pairs);
}}

/// <summary>
/// Summarizes an xml_deadlock_report XEvent in one line.
/// </summary>
internal static class DeadlockSummary{
/// <summary>The first deadlock element below the event's root, or null when there is none.</summary>
public static XElement? Find(XeEvent ev)=>ev.Root.Descendants("deadlock").FirstOrDefault();

/// <summary>
/// One line: the number of processes, the victims (spid, login, host, app, database), up to four resources and the statement
/// a victim ran.
/// </summary>
public static string Build(XElement deadlock){
 // Only direct children of process-list count. This keeps nested process elements elsewhere from
 // inflating the count.
 List<XElement> procs=[..deadlock.Descendants("process").Where(p=>p.Parent?.Name=="process-list")];
 List<string> victimIds=[..deadlock.Descendants("victimProcess").Select(v=>(string?)v.Attribute("id")).Where(i=>i!=null)];
 // Falls back to the victim attribute on the deadlock element when there are no victimProcess
 // elements.
 if(victimIds.Count==0){var v=(string?)deadlock.Attribute("victim");if(v!=null)victimIds.Add(v);}
 StringBuilder sb=new("Deadlock: ");sb.Append(procs.Count).Append(" process(es)");
 List<XElement> victims=[..procs.Where(p=>victimIds.Contains((string?)p.Attribute("id")))];
 // Victim ids that match no process are still printed as raw ids, so the victim is never silently
 // dropped.
 if(victims.Count==0&&victimIds.Count>0)sb.Append(", victim ").Append(string.Join(", ",victimIds));
 foreach(XElement v in victims){
  sb.Append(", victim spid ").Append((string?)v.Attribute("spid")??"?");
  List<string> who=[];
  string? login=(string?)v.Attribute("loginname"),host=(string?)v.Attribute("hostname");
  if(!string.IsNullOrEmpty(login))who.Add(string.IsNullOrEmpty(host)?login:login+"@"+host);
  string? app=(string?)v.Attribute("clientapp");if(app is{Length:>0})who.Add("app '"+app+"'");
  if(who.Count>0)sb.Append(" (").Append(string.Join(", ",who)).Append(')');
  string? db=(string?)v.Attribute("currentdbname");if(db is{Length:>0})sb.Append(" in ").Append(db);
 }
 List<string> resources=[..deadlock.Elements("resource-list").Elements()
  .Select(r=>(objectname:(string?)r.Attribute("objectname"),indexname:(string?)r.Attribute("indexname"),r.Name.LocalName))
  .Select(r=>r.objectname is{Length:>0}?r.indexname is{Length:>0}?r.objectname+" ("+r.indexname+")":r.objectname:r.LocalName)
  .Distinct().Take(4)];
 if(resources.Count>0)sb.Append("; resources: ").Append(string.Join(", ",resources));
 string? statement=procs.Where(p=>victimIds.Contains((string?)p.Attribute("id")))
  .Select(v=>v.Element("inputbuf")?.Value??v.Descendants("frame").FirstOrDefault()?.Value)
  .FirstOrDefault(t=>!string.IsNullOrWhiteSpace(t));
 if(statement!=null){
  string text=System.Text.RegularExpressions.Regex.Replace(statement.Trim(),@"\s+"," ");
  // Whitespace is collapsed first, then the text is cut to 200 characters with "..." appended.
  sb.Append("; victim ran: ").Append(text.Length>200?text[..200]+"...":text);
 }
 return sb.ToString();
}
}
