using System.Net.Http.Headers;
using System.Security.Cryptography;
namespace BelriNix.Infrastructure.Online;
public sealed record RemoteContentItem(Guid Id, Guid AssetId, string Kind, string Name, int DurationSeconds, int IntervalSeconds, bool Active, int Order, long Size, string Extension, string DescriptorHash, string? Transition = null);
public sealed record RemoteLogoSettings(bool Enabled = false, int IntervalSeconds = 7, string Position = "Superior direito", int OpacityPercent = 100);
public sealed record RemoteContentManifest(string Kind, Guid InstallationId, long Revision, Guid PublicationId, RemoteContentItem[] Items, bool OverwriteLocal, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc, RemoteLogoSettings? LogoSettings = null);
/// <summary>
/// Stores each asset under Root, first fetching its metadata and then fetching and hash-checking
/// each part, with a ".partial" file that lets an interrupted download resume.
/// </summary>
public sealed class RemoteContentDownloader(HttpClient http, Guid installation, Func<string?> credential, string root)
{ public string Root { get; } = Path.GetFullPath(root);
 /// <summary>
 /// The file name is the AssetId as 32 hex digits ("N") plus the item's Extension, so items with
 /// the same AssetId and extension share one file.
 /// </summary>
 public string AssetPath(RemoteContentItem item)=>Path.Combine(Root,item.AssetId.ToString("N")+item.Extension);
 public void PruneUnreferenced(ISet<string> referenced,DateTime utcNow)
 { if(!Directory.Exists(Root))return;
   foreach(var file in Directory.EnumerateFiles(Root))
   { var f=new FileInfo(file); var name=f.Name.EndsWith(".partial",StringComparison.Ordinal)?f.Name[..^8]:f.Name;
     // Files are considered only if their name parses as an "N" GUID and ends in .mp4 or .png.
     if(!Guid.TryParseExact(Path.GetFileNameWithoutExtension(name),"N",out _)||Path.GetExtension(name) is not (".mp4"or".png"))continue;
     // A file is deleted only if it is not a reparse point, was last written at least seven days
     // before utcNow, and its full path is not in referenced.
     if((f.Attributes&FileAttributes.ReparsePoint)==0&&f.LastWriteTimeUtc<=utcNow.AddDays(-7)&&!referenced.Contains(f.FullName))
     { try{f.Delete();}catch(IOException){}catch(UnauthorizedAccessException){} }
   }
 }
 public async Task<string> DownloadAsync(RemoteContentItem item,IProgress<long>? progress,CancellationToken token)
 { Directory.CreateDirectory(Root);
   var metadata=await GetAsync(item.AssetId,"metadata=1",16*1024,token);
   var descriptor=RemoteContentProtocol.ValidateDescriptor(metadata,item);
   var path=AssetPath(item);var partial=path+".partial";
   // A complete file that verifies is reused, and progress jumps straight to the item size.
   if(File.Exists(path)&&await VerifyExistingAsync(path,descriptor,token))
   { progress?.Report(item.Size);return path; }
   var drive=new DriveInfo(Path.GetPathRoot(Root)!);
   long resume=File.Exists(partial)?new FileInfo(partial).Length:0;
   // Needs the remaining bytes plus 256 MiB. For example, Size 10,000,000 with 4,000,000 already
   // partial needs 6,000,000 + 268,435,456 bytes free.
   if(drive.AvailableFreeSpace<Math.Max(0,item.Size-resume)+256L*1024*1024)throw new IOException("CONTENT_STORAGE");
   await using var output=new FileStream(partial,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,64*1024,true);
   // A partial file longer than the item cannot be a prefix of it, so it is emptied.
   if(output.Length>item.Size)output.SetLength(0);
   foreach(var part in descriptor.Parts)
   { token.ThrowIfCancellationRequested();
     // Part offsets use a fixed stride, so index 2 starts at byte 6291456.
     var offset=part.Index*3145728L;
     var bytes=new byte[part.Size];output.Position=offset;
     if(output.Length>=offset+part.Size)
     { await output.ReadExactlyAsync(bytes,token);
       if(Matches(bytes,part.Sha256)){progress?.Report(offset+part.Size);continue;}
     }
     // Truncating here drops this part and everything after it, which relies on parts arriving in
     // ascending index order.
     output.SetLength(offset);
     bytes=await GetAsync(item.AssetId,"part="+part.Index,part.Size,token);
     if(bytes.Length!=part.Size||!Matches(bytes,part.Sha256))throw new InvalidDataException("Content part integrity failure.");
     output.Position=offset;await output.WriteAsync(bytes,token);await output.FlushAsync(token);
     // The delay throttles the download between parts.
     progress?.Report(offset+part.Size);await Task.Delay(250,token);
   }
   // The stream is disposed before the move because FileShare.None would block it, and overwrite
   // replaces a final file that failed verification.
   await output.DisposeAsync();File.Move(partial,path,true);return path;
 }
 /// <summary>
 /// FixedTimeEquals returns false on a length mismatch, while FromHexString throws on malformed
 /// hex.
 /// </summary>
 private static bool Matches(byte[] bytes,string hash)=>CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes),Convert.FromHexString(hash));
 private static async Task<bool> VerifyExistingAsync(string path,RemoteContentDescriptor descriptor,CancellationToken token)
 { await using var input=File.OpenRead(path); if(input.Length!=descriptor.Size)return false;
   foreach(var part in descriptor.Parts){var bytes=new byte[part.Size];await input.ReadExactlyAsync(bytes,token);if(!Matches(bytes,part.Sha256))return false;}
   return true;
 }
 private async Task<byte[]> GetAsync(Guid asset,string query,int maximum,CancellationToken token)
 { using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(90));
   using var request=new HttpRequestMessage(HttpMethod.Get,"https://www.player-content.example/.netlify/functions"+"/resenha-content-device?installationId="+installation.ToString("D")+"&assetId="+asset.ToString("D")+"&"+query);
   // The credential is read for each request, and a null value throws before anything is sent.
   request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",credential()??throw new HttpRequestException("Missing content credential."));
   using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token);response.EnsureSuccessStatusCode();
   // The declared length is checked early, and the loop below enforces the limit when the header
   // is absent or understated.
   if(response.Content.Headers.ContentLength>maximum)throw new InvalidDataException("Oversized content response.");
   await using var input=await response.Content.ReadAsStreamAsync(deadline.Token);
   using var output=new MemoryStream();
   var buffer=new byte[64*1024];int count;
   while((count=await input.ReadAsync(buffer,deadline.Token))>0)
   { if(output.Length+count>maximum)throw new InvalidDataException("Oversized content response.");
     await output.WriteAsync(buffer.AsMemory(0,count),deadline.Token);
     // Only responses allowed past 16 KiB, such as parts rather than metadata, are throttled.
     if(maximum>16*1024)await Task.Delay(60,deadline.Token);
   }
   return output.ToArray();
 }
}
