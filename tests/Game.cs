/*
 * Builds throwaway game folders and signed releases for the tests. Folder lays out a fake install
 * with an empty executable and two small archives. Make writes one translated artifact per archive
 * and a manifest that pins each archive's current hash and the artifact's hash. It then signs the
 * exact manifest bytes with a key generated when the class loads. Tests hand PublicKey to the code
 * under test so that these signatures verify.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
namespace CodDutch.Tests;
// Temporary game folders and releases signed with a key made for the tests.
static class Game
{
    /// <summary>
    /// Forward-slash relative paths, used both as manifest paths and as arguments to Path.Combine.
    /// </summary>
    public const string Story = "CALLOFDRAGONS_Data/StreamingAssets/lc_story.dat", Map = "CALLOFDRAGONS_Data/StreamingAssets/lc_map.dat";
    /// <summary>
    /// A fresh P-256 key for each test run, so no real release key is involved.
    /// </summary>
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static string PublicKey => Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// A GUID suffix keeps parallel tests from sharing a folder.
    /// </summary>
    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "coddutch-" + Guid.NewGuid().ToString("N"))).FullName;
    public static string Folder()
    {
        var game = Temp();
        Directory.CreateDirectory(Path.Combine(game, "CALLOFDRAGONS_Data", "StreamingAssets"));
        File.WriteAllText(Path.Combine(game, "CALLOFDRAGONS.exe"), "");
        File.WriteAllText(Path.Combine(game, Story), "story");
        File.WriteAllText(Path.Combine(game, Map), "map");
        return game;
    }
    public static string Text(string game, string archive) => File.ReadAllText(Path.Combine(game, archive));
    /// <summary>
    /// Produces a SHA-256 ECDSA signature in DER form, using the shared test key unless another is
    /// passed.
    /// </summary>
    public static byte[] Sign(byte[] data, ECDsa? key = null) => (key ?? Key).SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    // A release translating the given archives of the game as they are now; edit changes its manifest before signing.
    public static (ReleaseManifest Manifest, string Folder) Make(string id, string game, string[] archives, Action<ReleaseManifest>? edit = null)
    {
        var folder = Temp();
        var files = archives.Select(archive =>
        {
            var artifact = Path.Combine(folder, Path.GetFileName(archive));
            // The content is unique per release and archive, e.g. "nl r1 lc_story.dat", so tests
            // can tell which release wrote a file.
            File.WriteAllText(artifact, "nl " + id + " " + Path.GetFileName(archive));
            // OriginalSha256 is taken from the game file at this moment, so a release made before
            // the game file changes no longer matches it.
            return new PatchFile { Path = archive, Artifact = Path.GetFileName(archive), Size = new FileInfo(artifact).Length, OriginalSha256 = Release.Hash(Path.Combine(game, archive)), PatchedSha256 = Release.Hash(artifact) };
        }).ToArray();
        var manifest = new ReleaseManifest { Schema = 1, ReleaseId = id, Files = files, Entries = [] };
        // Edits happen before serializing and signing, so an edited manifest still carries a valid
        // signature and only the manifest rules can reject it.
        edit?.Invoke(manifest);
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, Release.Json);
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), json);
        // The signature covers the same bytes that were written, so any later change to
        // manifest.json breaks it.
        File.WriteAllBytes(Path.Combine(folder, "manifest.sig"), Sign(json));
        return (manifest, folder);
    }
}
