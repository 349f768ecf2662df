/*
 * Checks the rules that release verification and the engine enforce, calling Release.Verify and
 * PatchEngine directly instead of going through Main. Each refusal test confirms the exception
 * type and exact message. The engine tests also check that the game files are unchanged
 * afterwards. Every engine gets its own temporary state folder, so tests do not share installation
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;
namespace CodDutch.Tests;
public class RuleTests
{
    static byte[] Read(string folder, string name) => File.ReadAllBytes(Path.Combine(folder, name));
    /// <summary>
    /// Verifies a release folder with the test key, optionally swapping in other manifest or
    /// signature bytes, and returns the message of the InvalidDataException that must be thrown.
    /// </summary>
    static string Refusal(string folder, byte[]? manifest = null, byte[]? signature = null) =>
        Assert.Throws<InvalidDataException>(() => Release.Verify(manifest ?? Read(folder, "manifest.json"), signature ?? Read(folder, "manifest.sig"), Game.PublicKey)).Message;

    [Fact]
    public void VerifyRefusesAlteredOrForeignSignaturesAndManifestsThatBreakARule()
    {
        var game = Game.Folder();
        var good = Game.Make("r1", game, [Game.Story]).Folder;
        Assert.Equal("r1", Release.Verify(Read(good, "manifest.json"), Read(good, "manifest.sig"), Game.PublicKey).ReleaseId);
        // Changing the release id in the signed text keeps the old signature, so the check must
        // fail.
        Assert.Equal("Release signature is invalid.", Refusal(good, manifest: Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Read(good, "manifest.json")).Replace("r1", "r2"))));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A signature over the right bytes, but by an unrelated key, is also rejected.
        Assert.Equal("Release signature is invalid.", Refusal(good, signature: Game.Sign(Read(good, "manifest.json"), other)));
        // Each edit is signed after it is made, so the signature is valid and only the named rule
        // can reject the manifest.
        foreach (var (edit, message) in new (Action<ReleaseManifest>, string)[]
        {
            (m => m.Schema = 2, "Unsupported manifest."),
            (m => { m.Files![0].Path = "CALLOFDRAGONS_Data/StreamingAssets/lc_ui.dat"; m.Files[0].Artifact = "lc_ui.dat"; }, "Invalid archive specification."),
            (m => m.Files![0].Artifact = "lc_map.dat", "Invalid archive specification."),
            (m => m.Files = [m.Files![0], m.Files[0]], "Duplicate archive."),
            (m => m.Entries = [new PatchEntry { Archive = Game.Map, Id = "quest", Revision = "1" }], "Invalid translation inventory."),
            (m => m.App = new AppArtifact { Version = "1.0", Artifact = "app", Size = 1, Sha256 = new string('a', 64) }, "Invalid app update."),
        })
            Assert.Equal(message, Refusal(Game.Make("r1", game, [Game.Story], edit).Folder));
    }

    [Fact]
    public void ApplyRefusesUnknownGameArchivesAndDamagedArtifactsLeavingTheGameUnchanged()
    {
        var game = Game.Folder(); var engine = new PatchEngine(game, Game.Temp());
        var damaged = Game.Make("r1", game, [Game.Story, Game.Map]);
        // Same length, one character changed, so only the hash check catches it.
        File.WriteAllText(Path.Combine(damaged.Folder, "lc_map.dat"), "nl r1 lc_map.daX");
        // Declares one byte more than the artifact holds, while its hash still matches.
        var wrongSize = Game.Make("r1", game, [Game.Story, Game.Map], m => m.Files![1].Size++);
        // Made before the story file changes below, so its recorded original hash goes stale.
        var clean = Game.Make("r1", game, [Game.Story, Game.Map]);
        foreach (var (release, folder) in new[] { damaged, wrongSize })
            Assert.Equal("Downloaded archive is damaged.", Assert.Throws<IOException>(() => engine.Apply(release, folder)).Message);
        File.WriteAllText(Path.Combine(game, Game.Story), "story v2");
        // Applying to a story archive that no longer matches the manifest's recorded hash is
        // refused.
        Assert.Equal("Game version is unsupported or an archive has changed: lc_story.dat", Assert.Throws<IOException>(() => engine.Apply(clean.Manifest, clean.Folder)).Message);
        // The map archive, which still matched, is left untouched too: nothing is written when any
        // check fails.
        Assert.Equal(("story v2", "map"), (Game.Text(game, Game.Story), Game.Text(game, Game.Map)));
    }

    [Fact]
    public void ApplyOfALaterReleasePutsBackTheArchiveItNoLongerCarries()
    {
        var game = Game.Folder(); var engine = new PatchEngine(game, Game.Temp());
        var first = Game.Make("r1", game, [Game.Story, Game.Map]);
        var second = Game.Make("r2", game, [Game.Story]);
        engine.Apply(first.Manifest, first.Folder);
        engine.Apply(second.Manifest, second.Folder);
        // The second release carries only the story archive, so the map archive goes back to its
        // original text.
        Assert.Equal(("nl r2 lc_story.dat", "map"), (Game.Text(game, Game.Story), Game.Text(game, Game.Map)));
        Assert.Equal("Installed: r2", engine.Describe(null));
    }

    [Fact]
    public void RestoreStopsWhenAPatchedArchiveWasChangedAfterwards()
    {
        var game = Game.Folder(); var engine = new PatchEngine(game, Game.Temp());
        var release = Game.Make("r1", game, [Game.Story]);
        engine.Apply(release.Manifest, release.Folder);
        File.WriteAllText(Path.Combine(game, Game.Story), "game update");
        // The archive no longer has the patched hash, so restore refuses instead of overwriting
        // the changed file.
        Assert.StartsWith("Restore stopped: ", Assert.Throws<IOException>(engine.Restore).Message);
        Assert.Equal("game update", Game.Text(game, Game.Story));
    }

    [Fact]
    public void ApplyRefusesWhileTheGameRunsFromItsFolder()
    {
        var game = Game.Folder(); var release = Game.Make("r1", game, [Game.Story]);
        // Copies /bin/sleep under the game's executable name, so this test needs a Unix-like
        // system.
        File.Copy("/bin/sleep", Path.Combine(game, "CALLOFDRAGONS"));
        // The process runs for 60 seconds from inside the game folder, long enough for the apply
        // attempt below.
        using var running = Process.Start(Path.Combine(game, "CALLOFDRAGONS"), "60");
        try
        {
            Assert.Equal("Close Call of Dragons and its launcher first.", Assert.Throws<IOException>(() => new PatchEngine(game, Game.Temp()).Apply(release.Manifest, release.Folder)).Message);
            Assert.Equal("story", Game.Text(game, Game.Story));
        }
        finally { running.Kill(); }
    }
}
