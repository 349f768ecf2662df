/*
 * Drives Program.Main end to end with real command-line arguments and checks the JSON report and
 * the files left in the game folder. Run swaps the console output for a buffer, runs Main and
 * parses the buffer as a Report. The constructor puts the test public key where Main reads it. The
 * tests cover status, apply, restore, recovery after an interrupted apply, and several refusals,
 * each with its expected exit code and result text.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;
namespace CodDutch.Tests;
// Each job run through Program.Main as a user runs it; one class, since they share the console and release-key.pem.
public class ProgramTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the key file is rewritten before every test.
    /// </summary>
    public ProgramTests() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "release-key.pem"), Game.PublicKey);
    static (int Code, Report Report) Run(params string[] args)
    {
        // The finally block puts the original writer back, even if parsing the report fails.
        var output = new StringWriter(); var console = Console.Out; Console.SetOut(output);
        try { var code = Program.Main(args); return (code, JsonSerializer.Deserialize<Report>(output.ToString(), Release.Json)!); }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void StatusDescribesOriginalArchivesAgainstARelease()
    {
        var game = Game.Folder(); var release = Game.Make("r1", game, [Game.Story, Game.Map]).Folder;
        var (code, report) = Run("status", game, release);
        Assert.Equal((0, "Original text; compatible with r1"), (code, report.Result));
        // The report lists the current hash of each archive the release covers.
        Assert.Equal(Release.Hash(Path.Combine(game, Game.Story)), report.Hashes[Game.Story]);
        Assert.Equal(Release.Hash(Path.Combine(game, Game.Map)), report.Hashes[Game.Map]);
    }

    [Fact]
    public void ApplyInstallsTheTranslatedArchives()
    {
        var game = Game.Folder(); var release = Game.Make("r1", game, [Game.Story, Game.Map]).Folder;
        var (code, report) = Run("apply", game, release);
        Assert.Equal((0, "Installed: r1"), (code, report.Result));
        // Both archives now hold the artifact text that Game.Make wrote.
        Assert.Equal(("nl r1 lc_story.dat", "nl r1 lc_map.dat"), (Game.Text(game, Game.Story), Game.Text(game, Game.Map)));
    }

    [Fact]
    public void RestorePutsTheOriginalsBack()
    {
        var game = Game.Folder(); var release = Game.Make("r1", game, [Game.Story, Game.Map]).Folder;
        Run("apply", game, release);
        Assert.Equal(0, Run("restore", game).Code);
        Assert.Equal(("story", "map"), (Game.Text(game, Game.Story), Game.Text(game, Game.Map)));
    }

    [Fact]
    public void RecoverUndoesAnApplyThatWasKilledMidway()
    {
        var game = Game.Folder(); var release = Game.Make("r1", game, [Game.Story]).Folder;
        // Places files where the engine keeps state for this folder: a directory named by the hash
        // of the upper-cased game path.
        var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodDutch", "installations", Release.Hash(Encoding.UTF8.GetBytes(game.ToUpperInvariant())));
        var story = Path.Combine(game, Game.Story); var undo = Path.Combine(state, "undo-1");
        // Simulates a kill partway through apply: the original is saved as an undo copy and the
        // patched artifact has already replaced it.
        Directory.CreateDirectory(state); File.Copy(story, undo);
        File.Copy(Path.Combine(release, "lc_story.dat"), story, true);
        string original = Release.Hash(undo), patched = Release.Hash(story);
        // The journal records the pending change with both hashes and the undo path, as an
        // unfinished apply leaves it.
        Release.AtomicJson(Path.Combine(state, "journal.json"), new Journal(null!, new Receipt("r1", [new InstalledFile(Game.Story, original, patched)]), [new Change(Game.Story, original, patched, undo, story + ".cod-1")]));
        Assert.Equal("An interrupted operation needs recovery.", Run("status", game).Report.Result);
        Assert.Equal(0, Run("recover", game).Code);
        // Recover copies the undo file back, so the archive holds its original text again.
        Assert.Equal("story", Game.Text(game, Game.Story));
        // After recovery the journal no longer blocks status.
        Assert.NotEqual("An interrupted operation needs recovery.", Run("status", game).Report.Result);
    }

    [Fact]
    public void RefusesAFolderWithoutTheGameAForgedSignatureAMissingArgumentAndMissingArchives()
    {
        // A folder without CALLOFDRAGONS.exe is refused with exit code 1 and still produces a
        // report.
        var noGame = Run("status", Game.Temp());
        Assert.Equal((1, "Select the folder containing CALLOFDRAGONS.exe."), (noGame.Code, noGame.Report.Result));
        var game = Game.Folder(); var release = Game.Make("r1", game, [Game.Story]).Folder;
        // A valid signature by the right key, but over different bytes, must fail.
        File.WriteAllBytes(Path.Combine(release, "manifest.sig"), Game.Sign(Encoding.UTF8.GetBytes("another manifest")));
        var forged = Run("apply", game, release);
        Assert.Equal((1, "Release signature is invalid."), (forged.Code, forged.Report.Result));
        Assert.Equal("story", Game.Text(game, Game.Story));
        // Calls Main directly, because a usage error prints no report for Run to parse.
        Assert.Equal(2, Program.Main(["apply", game]));
        // With the data folder gone, the archives are missing, and status fails with code 1.
        Directory.Delete(Path.Combine(game, "CALLOFDRAGONS_Data"), true);
        Assert.Equal(1, Run("status", game).Code);
    }
}
