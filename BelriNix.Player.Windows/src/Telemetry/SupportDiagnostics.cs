/*
 * Keeps an in-memory list of the 30 most recent warning, error and critical trace events, reduced
 * to a code, severity and time for support views. Plain Write calls are ignored, and only
 * TraceEvent calls are captured. Snapshot returns a copy taken under the same lock.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
namespace BelriNix.Player.Windows.Telemetry;
public sealed record SupportError(string Code,string Severity,DateTimeOffset AtUtc);
public sealed class SupportDiagnostics:TraceListener
{static readonly object Gate=new();
 static readonly Queue<SupportError> Errors=new();
 public static SupportError[] Snapshot(){lock(Gate)return Errors.ToArray();} public override void Write(string? message){} public override void WriteLine(string? message){} public override void TraceEvent(TraceEventCache? cache,string source,TraceEventType type,int id,string? format,params object?[]?args)=>Capture(type,format??""); public override void TraceEvent(TraceEventCache? cache,string source,TraceEventType type,int id,string? message)=>Capture(type,message??"");
 /// <summary>
 /// The code is a leading uppercase token of 3 to 80 characters followed by a colon, for example
 /// "LOCAL_TELEMETRY_RETENTION_FAILED: …". Otherwise the code is APPLICATION_WARNING. For formatted
 /// events, the unformatted format string is what gets matched.
 /// </summary>
 static void Capture(TraceEventType type,string message){if(type is not(TraceEventType.Error or TraceEventType.Warning or TraceEventType.Critical))return;var code=Regex.Match(message,"^([A-Z][A-Z0-9_]{2,79}):");var item=new SupportError(code.Success?code.Groups[1].Value:"APPLICATION_WARNING",type.ToString(),DateTimeOffset.UtcNow);lock(Gate){Errors.Enqueue(item);while(Errors.Count>30)Errors.Dequeue();}}}
