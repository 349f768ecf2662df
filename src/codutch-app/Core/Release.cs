/*
 * Verifies a signed release manifest and writes JSON state files. Verify checks an ECDSA signature
 * over the raw manifest bytes before deserializing, then checks schema, release id, the patched
 * archive specs, the translation entry inventory and an optional app update, throwing
 * InvalidDataException on the first failure. Hash produces the lowercase hex SHA-256 strings that
 * IsHash accepts, and AtomicJson writes through a temporary file that then replaces the target.
 */
using System;
using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text.Json; using System.Text.Json.Serialization;
namespace CodDutch;
public sealed class AppArtifact{[JsonPropertyName("version")]public string? Version{get;set;}[JsonPropertyName("artifact")]public string?Artifact{get;set;}[JsonPropertyName("size")]public long Size{get;set;}[JsonPropertyName("sha256")]public string? Sha256{get;set;}}
public sealed class PatchFile{[JsonPropertyName("path")]public string? Path{get;set;}[JsonPropertyName("artifact")]public string? Artifact{get;set;}[JsonPropertyName("size")]public long Size{get;set;}[JsonPropertyName("original_sha256")]public string? OriginalSha256{get;set;}[JsonPropertyName("patched_sha256")]public string? PatchedSha256{get;set;}}
public sealed class PatchEntry{[JsonPropertyName("archive")]public string? Archive{get;set;}[JsonPropertyName("id")]public string?Id{get;set;}[JsonPropertyName("revision")]public string? Revision{get;set;}[JsonPropertyName("words")]public int Words{get;set;}}
public sealed class ReleaseManifest{[JsonPropertyName("schema")]public int Schema{get;set;}[JsonPropertyName("codutch")]public string? Codutch{get;set;}[JsonPropertyName("release_id")]public string? ReleaseId{get;set;}[JsonPropertyName("app")]public AppArtifact? App{get;set;}[JsonPropertyName("files")]public PatchFile[]? Files{get;set;}[JsonPropertyName("entries")]public PatchEntry[]? Entries{get;set;}}
public static class Release
{
    /// <summary>
    /// Web defaults also make property matching case-insensitive when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
    /// <summary>
    /// Verify rejects any file path outside this set, and it also caps a manifest at two files.
    /// </summary>
    public static readonly HashSet<string>Allowed=["CALLOFDRAGONS_Data/StreamingAssets/lc_story.dat","CALLOFDRAGONS_Data/StreamingAssets/lc_map.dat"];
    public static string Hash(string path){using var s=File.OpenRead(path);return Convert.ToHexStringLower(SHA256.HashData(s));}
    public static string Hash(byte[] bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Only exactly 64 lowercase hex characters pass, matching Hash's output, so an uppercase
    /// digest is rejected.
    /// </summary>
    public static bool IsHash(string? value)=>value?.Length==64 && value.All(c=>(c>='a'&&c<='f')||char.IsAsciiDigit(c));
    /// <summary>
    /// For example "r1.2-beta" passes, while "-r1" fails because the first character must be a
    /// letter or digit.
    /// </summary>
    public static bool IsId(string? id)=>id is{Length:>0 and <=80}&&char.IsAsciiLetterOrDigit(id[0])&&id.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-' or '.' or '_');
    public static ReleaseManifest Verify(byte[] manifest,byte[] signature,string publicKey)
    {
        // 8<<20 is 8 MiB; the size is checked before any signature work.
        if(manifest.Length>8<<20)throw new InvalidDataException("Manifest is too large.");
        using var key=ECDsa.Create();key.ImportFromPem(publicKey);
        // The signature is checked over the raw bytes before parsing, so unsigned content never
        // reaches the deserializer.
        if(!key.VerifyData(manifest,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))throw new InvalidDataException("Release signature is invalid.");
        var m=JsonSerializer.Deserialize<ReleaseManifest>(manifest,Json)??throw new InvalidDataException("Missing manifest.");
        if(m.Schema!=1||!IsId(m.ReleaseId)||m.Files==null||m.Entries==null||m.Files.Length<1||m.Files.Length>2)throw new InvalidDataException("Unsupported manifest.");
        // Two null paths count as a duplicate here; a single null path is rejected by the next
        // check.
        if(m.Files.Select(f=>f.Path).Distinct().Count()!=m.Files.Length)throw new InvalidDataException("Duplicate archive.");
        // Artifact must equal the path's file name, for example "lc_story.dat".
        foreach(var f in m.Files)if(!Allowed.Contains(f.Path??"")||f.Artifact!=Path.GetFileName(f.Path)||!IsHash(f.OriginalSha256)||!IsHash(f.PatchedSha256)||f.Size<1||f.Size>100_000_000)throw new InvalidDataException("Invalid archive specification.");
        // Each entry must name a listed archive path, each (Archive, Id) pair must be unique, and
        // zero words is allowed.
        if(m.Entries.Any(e=>!m.Files.Any(f=>f.Path==e.Archive)||string.IsNullOrEmpty(e.Id)||string.IsNullOrEmpty(e.Revision)||e.Words<0)||m.Entries.Select(e=>(e.Archive,e.Id)).Distinct().Count()!=m.Entries.Length)throw new InvalidDataException("Invalid translation inventory.");
        // App is optional; when it is present, every field must be valid.
        var a=m.App;if(a!=null&&(a.Artifact!="app.exe"||!IsHash(a.Sha256)||a.Size<1||a.Size>300_000_000||!Version.TryParse(a.Version,out _)))throw new InvalidDataException("Invalid app update.");
        return m;
    }
    public static void AtomicJson<T>(string path,T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary name sits beside the target, so the move stays in the same directory.
        var t=path+".tmp-"+Guid.NewGuid().ToString("N");
        // WriteThrough and Flush(true) push the data to disk before the move, so the target holds
        // either the old or the complete new JSON; finally deletes a leftover temporary file if
        // serializing or moving fails.
        try{using(var f=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){JsonSerializer.Serialize(f,value,Json);f.Flush(true);}File.Move(t,path,true);}
        finally{if(File.Exists(t))File.Delete(t);}
    }
}
