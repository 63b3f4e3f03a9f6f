/*
 * Checks a signed remote content manifest and the descriptors of its items before any content is
 * used. Validate verifies the envelope through SupportProtocol.VerifyContentEnvelope, deserializes
 * the manifest and rejects it unless its scope, every item and the logo settings are in range.
 * ValidateDescriptor is then called per item and relies on that item having already passed
 * Validate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelriNix.Infrastructure.Online;
public sealed record RemoteContentPart(int Index,int Size,string Sha256);
public sealed record RemoteContentDescriptor(Guid AssetId,string Kind,long Size,int ChunkSize,RemoteContentPart[] Parts);
public sealed record RemoteContentStatus(long Revision=0,long AppliedRevision=0,string State="idle",int Progress=0,string? Error=null,Guid? ItemId=null);

public static class RemoteContentProtocol
{
    /// <summary>
    /// Descriptors must declare exactly this chunk size, so each part holds at most 3 MiB.
    /// </summary>
    public const int ChunkBytes=3*1024*1024;
    public const long MaxVideoBytes=256L*1024*1024,MaxTemplateBytes=20L*1024*1024;
    public static RemoteContentManifest Validate(SupportEnvelope envelope,Guid installation,DateTimeOffset now,string? publicKey=null)
    {
        RemoteContentManifest m=JsonSerializer.Deserialize<RemoteContentManifest>(SupportProtocol.VerifyContentEnvelope(envelope,publicKey),SupportProtocol.Json)??throw new InvalidDataException("Missing content manifest.");
        // The manifest must target this installation, have a positive revision and be unexpired.
        // It may be issued at most five minutes ahead of now and must expire within one day of
        // issue. More than 50 items is rejected.
        if(m.Kind!="content-manifest"||m.InstallationId!=installation||m.Revision<1||m.Revision>9007199254740991||m.PublicationId==Guid.Empty||m.ExpiresAtUtc<=now||m.IssuedAtUtc>now.AddMinutes(5)||m.ExpiresAtUtc<=m.IssuedAtUtc||m.ExpiresAtUtc>m.IssuedAtUtc.AddDays(1)||m.Items is null||m.Items.Length>50)throw new InvalidDataException("Invalid content scope.");
        HashSet<Guid> ids=[];long total=0;
        for(int i=0;i<m.Items.Length;i++)
        {
            RemoteContentItem item=m.Items[i];
            // Order must equal the array position and Ids must be unique. Limits depend on Kind: a
            // video needs .mp4, a duration of 3 to 120 s and an interval of at least 30 s, while a
            // logo needs .png, 5 to 300 s and a known transition.
            if(item is null||item.Id==Guid.Empty||item.AssetId==Guid.Empty||!ids.Add(item.Id)||item.Kind is not("video"or"template"or"logo")||item.Extension!=(item.Kind=="video"?".mp4":".png")||string.IsNullOrWhiteSpace(item.Name)||item.Name.Length>100||item.Name.Any(char.IsControl)||item.DurationSeconds<(item.Kind=="logo"?5:3)||item.DurationSeconds>(item.Kind=="video"?120:300)||item.IntervalSeconds<(item.Kind=="video"?30:item.Kind=="logo"?5:0)||item.IntervalSeconds>3600||item.Order!=i||item.Kind=="logo"&&item.Transition is not("Fade"or"Slide"or"Zoom"or"Instant")||item.Size<(item.Kind=="video"?24:33)||item.Size>(item.Kind=="video"?MaxVideoBytes:MaxTemplateBytes)||!IsHash(item.DescriptorHash))throw new InvalidDataException("Invalid content item.");
            total+=item.Size;
        }
        if(total>1024L*1024*1024)throw new InvalidDataException("Content publication exceeds limit.");
        // Absent logo settings are checked as these defaults, but the manifest is still returned
        // with them null.
        RemoteLogoSettings logo=m.LogoSettings??new(false,7,"Superior direito",100);
        if(logo.IntervalSeconds<5||logo.IntervalSeconds>300||logo.OpacityPercent<10||logo.OpacityPercent>100||logo.Position is not("Superior esquerdo"or"Superior direito"or"Inferior esquerdo"or"Inferior direito"))throw new InvalidDataException("Invalid remote logo settings.");
        return m;
    }
    public static RemoteContentDescriptor ValidateDescriptor(byte[] bytes,RemoteContentItem item)
    {
        // Size is capped before hashing; FromHexString assumes the hash already passed IsHash in
        // Validate.
        if(bytes.Length>16*1024||!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(bytes),Convert.FromHexString(item.DescriptorHash)))throw new InvalidDataException("Content descriptor integrity failure.");
        RemoteContentDescriptor d=JsonSerializer.Deserialize<RemoteContentDescriptor>(bytes,SupportProtocol.Json)??throw new InvalidDataException("Missing descriptor.");
        // The part count is the ceiling of Size over ChunkBytes: a 7 MiB item gives
        // (7340032+3145727)/3145728 = 3 parts, sized 3, 3 and 1 MiB.
        if(d.AssetId!=item.AssetId||d.Kind!=item.Kind||d.Size!=item.Size||d.ChunkSize!=ChunkBytes||d.Parts is null||d.Parts.Length!=(item.Size+ChunkBytes-1)/ChunkBytes)throw new InvalidDataException("Invalid descriptor.");
        for(int i=0;i<d.Parts.Length;i++){RemoteContentPart p=d.Parts[i];if(p is null||p.Index!=i||p.Size!=Math.Min(ChunkBytes,item.Size-i*(long)ChunkBytes)||!IsHash(p.Sha256))throw new InvalidDataException("Invalid content part.");}
        return d;
    }
    public static bool IsHash(string? value)=>value?.Length==64&&value.All(Uri.IsHexDigit);
}
