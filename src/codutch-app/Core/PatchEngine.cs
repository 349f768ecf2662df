/*
 * Replaces game archive files in one game folder with patched copies and puts the originals back,
 * keeping per-folder state (receipt, journal, original backups, undo files and a lock file) in a
 * directory named by a hash of the upper-cased game path. Apply and Restore each take the lock,
 * check that the game and launcher are not running from this folder, finish any interrupted
 * operation, verify hashes and build (path, source, before, after) operations for Execute. Execute
 * stages every file, writes a journal, then moves staged files into place. A failure after the
 * journal exists is undone by RecoverLocked, which also restores the previous receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
namespace CodDutch;
public record InstalledFile(string Path, string OriginalSha256, string PatchedSha256);
public record Receipt(string ReleaseId, InstalledFile[] Files);
public record Change(string Path, string BeforeSha256, string AfterSha256, string Undo, string Staged);
/// <summary>
/// Before and After are the receipts on either side of the changes; either may be null, since
/// Execute is given null when nothing was installed or when restoring.
/// </summary>
public record Journal(Receipt Before, Receipt After, Change[] Changes);
public sealed class PatchEngine
{
    private readonly string root, state;
    public PatchEngine(string gameRoot, string stateRoot)
    {
        // With the trailing separator trimmed, the prefix checks in Target and EnsureClosed can
        // compare against root, and against root plus one separator.
        root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar);
        if (!File.Exists(Path.Combine(root, "CALLOFDRAGONS.exe"))) throw new IOException("Select the folder containing CALLOFDRAGONS.exe.");
        // Upper-casing before hashing maps the same folder typed with different letter case to the
        // same state directory.
        state = Path.Combine(stateRoot, "installations", Release.Hash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        Directory.CreateDirectory(state);
    }
    string ReceiptPath => Path.Combine(state, "receipt.json");
    string JournalPath => Path.Combine(state, "journal.json");
    public Receipt? Installed => File.Exists(ReceiptPath) ? JsonSerializer.Deserialize<Receipt>(File.ReadAllText(ReceiptPath), Release.Json) : null;
    string Target(string relative)
    {
        // Only paths listed in Release.Allowed are accepted, so receipts, journals and manifests
        // cannot name other files.
        if (!Release.Allowed.Contains(relative)) throw new IOException("Archive path is not allowed.");
        var target = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        // Walks up from the target's folder, root included, until the path no longer starts with
        // root, and rejects any folder that is a reparse point.
        for (var directory = Path.GetDirectoryName(target); directory != null && directory.StartsWith(root, StringComparison.OrdinalIgnoreCase); directory = Path.GetDirectoryName(directory))
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked game folders are not supported.");
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked archives are not supported.");
        return target;
    }
    /// <summary>
    /// Backups are keyed by file name and original hash, so a later release with the same original
    /// reuses the existing backup.
    /// </summary>
    string Backup(string relative, string hash) => Path.Combine(state, "originals", Path.GetFileName(relative) + "." + hash);
    /// <summary>
    /// FileShare.None makes a second open of the lock fail while one is held; the callers release
    /// it through using.
    /// </summary>
    FileStream Lock() => new(Path.Combine(state, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    void EnsureClosed()
    {
        foreach (var name in new[] { "CALLOFDRAGONS", "launcher" })
        foreach (var p in System.Diagnostics.Process.GetProcessesByName(name)) using (p)
        {
            // An IOException thrown here is not caught by the Win32Exception handler. If a main
            // module path cannot be read, the code also refuses rather than assume the game is
            // closed.
            try { var path = p.MainModule?.FileName; if (path != null && Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Close Call of Dragons and its launcher first."); }
            catch (System.ComponentModel.Win32Exception) { throw new IOException("Cannot verify whether the game is closed. Close the game and launcher first."); }
        }
    }
    /// <summary>
    /// Every allowed path maps to its hash, or to "missing" when absent; Describe looks receipt and
    /// manifest paths up here, so a path outside Release.Allowed throws KeyNotFoundException.
    /// </summary>
    public Dictionary<string, string> Hashes()
    {
        var map = new Dictionary<string, string>();
        foreach (var relative in Release.Allowed)
        {
            var path = Target(relative);
            map[relative] = File.Exists(path) ? Release.Hash(path) : "missing";
        }
        return map;
    }
    public string Describe(ReleaseManifest? release)
    {
        // A pending journal takes precedence over all other states, because files may be
        // half-replaced.
        if (File.Exists(JournalPath)) return "An interrupted operation needs recovery.";
        var hashes = Hashes();
        var installed = Installed;
        if (installed != null && installed.Files.All(f => hashes[f.Path] == f.PatchedSha256)) return "Installed: " + installed.ReleaseId;
        if (installed != null) return "Changed/unknown files. Apply and restore will stop.";
        // Only reached without a receipt: every manifest file must still have its original hash.
        if (release != null && release.Files.All(f => hashes[f.Path] == f.OriginalSha256)) return "Original text; compatible with " + release.ReleaseId;
        return "Unknown game files. A compatible release is required.";
    }
    public void Recover() { using var _ = Lock(); EnsureClosed(); RecoverLocked(); }
    void RecoverLocked()
    {
        if (!File.Exists(JournalPath)) return;
        var j = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath), Release.Json) ?? throw new IOException("Unreadable recovery journal.");
        // The first pass changes nothing and checks everything first: each target must be at its
        // before or after hash, and each undo copy must match the before hash.
        foreach (var ch in j.Changes)
        {
            var current = Release.Hash(Target(ch.Path));
            if (current != ch.BeforeSha256 && current != ch.AfterSha256) throw new IOException("Recovery stopped: game files changed outside this patcher.");
            if (Release.Hash(ch.Undo) != ch.BeforeSha256) throw new IOException("Recovery backup is damaged.");
        }
        foreach (var ch in j.Changes)
        {
            var target = Target(ch.Path);
            // Files never moved are still at their before hash and are skipped. Others are copied
            // to a sibling scratch file and then renamed over the target.
            if (Release.Hash(target) != ch.BeforeSha256)
            {
                var scratch = target + ".cod-recovery";
                File.Copy(ch.Undo, scratch, true); File.Move(scratch, target, true);
            }
        }
        // Before may be null, in which case SaveReceipt deletes the receipt.
        SaveReceipt(j.Before); Cleanup(j);
    }
    void SaveReceipt(Receipt? r) { if (r == null) { if (File.Exists(ReceiptPath)) File.Delete(ReceiptPath); } else Release.AtomicJson(ReceiptPath, r); }
    void Cleanup(Journal j)
    {
        foreach (var ch in j.Changes) if (File.Exists(ch.Staged)) File.Delete(ch.Staged);
        // The journal is deleted only after staged files are gone, and before the undo files it
        // depends on. Failures deleting undo files are ignored.
        File.Delete(JournalPath); foreach (var c in j.Changes) { try { File.Delete(c.Undo); } catch (IOException) { } }
    }
    public void Apply(ReleaseManifest release, string artifactDirectory)
    {
        using var _ = Lock(); EnsureClosed(); RecoverLocked();
        var installed = Installed;
        // Reapplying the installed release is a no-op only if every file still has its patched
        // hash.
        if (installed?.ReleaseId == release.ReleaseId && installed.Files.All(f => Release.Hash(Target(f.Path)) == f.PatchedSha256)) return;
        var ops = new List<(string path, string source, string before, string after)>();
        foreach (var f in release.Files)
        {
            var target = Target(f.Path); var current = Release.Hash(target);
            var old = installed?.Files.SingleOrDefault(x => x.Path == f.Path);
            // A file is accepted when it is pristine, or when the previous receipt shows it
            // patched from the same original. Example: receipt has original A and patched B, the
            // file hashes to B, and the new release lists original A, so it is accepted.
            if (current != f.OriginalSha256 && !(old != null && old.OriginalSha256 == f.OriginalSha256 && old.PatchedSha256 == current)) throw new IOException("Game version is unsupported or an archive has changed: " + Path.GetFileName(f.Path));
            var source = Path.Combine(artifactDirectory, f.Artifact);
            if (new FileInfo(source).Length != f.Size || Release.Hash(source) != f.PatchedSha256) throw new IOException("Downloaded archive is damaged.");
            var backup = Backup(f.Path, f.OriginalSha256); Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            // A backup is only ever made from a pristine file; copying with overwrite off keeps an
            // existing backup untouched.
            if (!File.Exists(backup))
            {
                if (current != f.OriginalSha256) throw new IOException("Original backup is missing.");
                File.Copy(target, backup, false);
            }
            if (Release.Hash(backup) != f.OriginalSha256) throw new IOException("Original backup is damaged.");
            ops.Add((f.Path, source, current, f.PatchedSha256));
        }
        // Files patched by the old receipt but absent from this release are scheduled to go back
        // to their original from the backup.
        foreach (var old in installed?.Files ?? Array.Empty<InstalledFile>()) if (!release.Files.Any(f => f.Path == old.Path))
        {
            var backup = Backup(old.Path, old.OriginalSha256);
            if (Release.Hash(Target(old.Path)) != old.PatchedSha256 || !File.Exists(backup) || Release.Hash(backup) != old.OriginalSha256) throw new IOException("Cannot safely restore an archive removed from this release.");
            ops.Add((old.Path, backup, old.PatchedSha256, old.OriginalSha256));
        }
        var next = new Receipt(release.ReleaseId, release.Files.Select(f => new InstalledFile(f.Path, f.OriginalSha256, f.PatchedSha256)).ToArray());
        Execute(installed, next, ops);
    }
    public void Restore()
    {
        using var _ = Lock(); EnsureClosed(); RecoverLocked();
        var installed = Installed ?? throw new IOException("There is no installed patch receipt for this folder.");
        var ops = new List<(string, string, string, string)>();
        foreach (var f in installed.Files)
        {
            var current = Release.Hash(Target(f.Path)); var backup = Backup(f.Path, f.OriginalSha256);
            // A file already at its original hash is still accepted; its op then has equal before
            // and after hashes.
            if (current != f.PatchedSha256 && current != f.OriginalSha256) throw new IOException("Restore stopped: a game update or another tool changed this file.");
            if (!File.Exists(backup) || Release.Hash(backup) != f.OriginalSha256) throw new IOException("Verified original backup is missing.");
            ops.Add((f.Path, backup, current, f.OriginalSha256));
        }
        Execute(installed, null, ops);
    }
    void Execute(Receipt? before, Receipt? after, List<(string path, string source, string before, string after)> ops)
    {
        var changes = new List<Change>(); Journal? j = null;
        // Before the journal exists, a failure only deletes the undo and staged files recorded so
        // far. After that, RecoverLocked rolls every change back and restores the previous
        // receipt. The exception is always rethrown.
        try
        {
            foreach (var op in ops)
            {
                var target = Target(op.path);
                // Opening with FileShare.None fails while any other process holds the file open.
                using (new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                // Staged files sit beside their target so the later move stays in the same folder;
                // undo copies go to the state directory.
                var undo = Path.Combine(state, "undo-" + Guid.NewGuid().ToString("N")); var staged = target + ".cod-" + Guid.NewGuid().ToString("N");
                // The change is recorded before copying so the failure path can delete partially
                // created files.
                changes.Add(new(op.path, op.before, op.after, undo, staged));
                File.Copy(target, undo, false); File.Copy(op.source, staged, false);
                if (Release.Hash(undo) != op.before || Release.Hash(staged) != op.after) throw new IOException("File changed while staging.");
            }
            j = new Journal(before!, after!, changes.ToArray()); Release.AtomicJson(JournalPath, j);
            foreach (var ch in changes)
            {
                // The game is checked again before every replacement, and each target must still
                // hold its before hash.
                EnsureClosed(); var target = Target(ch.Path);
                if (Release.Hash(target) != ch.BeforeSha256) throw new IOException("Game file changed during apply.");
                File.Move(ch.Staged, target, true);
                if (Release.Hash(target) != ch.AfterSha256) throw new IOException("Replacement failed verification.");
            }
            // The new receipt is written before cleanup, so a crash between them leaves a journal
            // whose recovery returns to Before.
            SaveReceipt(after); Cleanup(j);
        }
        catch { if (j != null) RecoverLocked(); else foreach (var c in changes) { if (File.Exists(c.Staged)) File.Delete(c.Staged); if (File.Exists(c.Undo)) File.Delete(c.Undo); } throw; }
    }
}
