/*
 * Mirrors Trace output into a rotating application log under the product's local logs folder.
 * Install creates the folder, rotates an oversized log, registers a listener with AutoFlush on and
 * writes a boot line with the entry assembly version. Each write prefixes a UTC ISO 8601 timestamp
 * and holds a static lock. IO and access errors are dropped, so tracing never throws from here.
 */
using System.Diagnostics;
using System.Reflection;
using BelriNix.Infrastructure;
namespace BelriNix.Player.Windows.Telemetry;
internal sealed class PersistentTraceListener:TraceListener
{
    private static readonly object Gate=new();
    private readonly string _path;
    private PersistentTraceListener(string path){_path=path;}
    public static void Install(){
        var directory=System.IO.Path.Combine(ProductDataPaths.LocalRoot,"logs");Directory.CreateDirectory(directory);
        var path=System.IO.Path.Combine(directory,"application-current.log");RotateIfNeeded(path);
        Trace.Listeners.Add(new PersistentTraceListener(path));Trace.AutoFlush=true;
        Trace.TraceInformation("APPLICATION_BOOT: version={0}",Assembly.GetEntryAssembly()?.GetName().Version?.ToString()??"unknown");
    }
    /// <summary>
    /// Write and WriteLine both append a whole line, so a Write followed by a WriteLine produces
    /// two lines.
    /// </summary>
    public override void Write(string? message){Append(message??string.Empty);}
    public override void WriteLine(string? message){Append(message??string.Empty);}
    private void Append(string message)
    {try{lock(Gate){
        // Size is checked before every append and the file rotates at 2 MiB. Messages longer than
        // 16,384 characters are cut to that length.
        RotateIfNeeded(_path);if(message.Length>16384)message=message[..16384];
        File.AppendAllText(_path,$"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
    }}catch(IOException){}catch(UnauthorizedAccessException){}}
    private static void RotateIfNeeded(string path){
        try{
            if(!File.Exists(path)||new FileInfo(path).Length<2L*1024*1024)return;
            var directory=System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
            File.Move(path,System.IO.Path.Combine(directory,$"application-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.log"));
            // Keeps the five newest archives by last write time, never counting the current log,
            // and deletes the rest.
            foreach(var stale in new DirectoryInfo(directory).EnumerateFiles("application-*.log").Where(file=>file.Name!="application-current.log").OrderByDescending(file=>file.LastWriteTimeUtc).Skip(5))
                if(string.Equals(stale.DirectoryName,directory,StringComparison.OrdinalIgnoreCase))stale.Delete();
        }catch(IOException){}catch(UnauthorizedAccessException){}
    }
}
