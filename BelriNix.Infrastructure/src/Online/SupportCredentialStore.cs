/*
 * Keeps the device token on disk, encrypted with DPAPI for the current user, and mirrors it in
 * Token. The constructor leaves Token null if the file is missing, unreadable or fails decryption.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace BelriNix.Infrastructure.Online;

[SupportedOSPlatform("windows")]
public sealed class SupportCredentialStore
{
    private readonly string _path=Path.Combine(SupportProtocol.Root,"device-token.bin");
    public string? Token{get;private set;}
    public SupportCredentialStore()
    {
        try{if(File.Exists(_path))Token=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path),null,DataProtectionScope.CurrentUser));}
        catch(Exception ex)when(ex is IOException or CryptographicException or UnauthorizedAccessException){}
    }
    public void Save(string token)
    {
        if(token.Length is<32 or>256||token.Any(char.IsWhiteSpace))throw new InvalidDataException("Invalid device token.");
        Directory.CreateDirectory(SupportProtocol.Root);
        byte[] value=Encoding.UTF8.GetBytes(token);
        // The temp file is moved over the old file, so the old token stays in place if the write
        // fails. Token changes only after the move, and the plaintext bytes are zeroed either way.
        try{File.WriteAllBytes(_path+".tmp",ProtectedData.Protect(value,null,DataProtectionScope.CurrentUser));File.Move(_path+".tmp",_path,true);Token=token;}
        finally{CryptographicOperations.ZeroMemory(value);}
    }
    public void Clear(){try{if(File.Exists(_path))File.Delete(_path);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}Token=null;}
}
