/*
 * Runs one job (status, apply, restore or recover) against a game folder and always prints a
 * single JSON report to standard output, even when the job fails. Only a usage error skips the
 * report. Main builds a PatchEngine whose state lives under the user's local application data,
 * verifies the release manifest against the bundled public key when a release folder is given, and
 * runs the job. It then asks the engine to describe the outcome. Any exception becomes the
 * report's result text with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
namespace CodDutch;
public static class Program
{
    public static int Main(string[] args)
    {
        // Usage errors exit with 2 and write nothing to standard output, unlike every other
        // outcome.
        if (args.Length < 2 || args.Length > 3 || !new[] { "status", "apply", "restore", "recover" }.Contains(args[0]) || (args[0] == "apply" && args.Length < 3))
        {
            Console.Error.WriteLine("usage: app status|apply|restore|recover <game folder> [<release folder>] (apply needs the release folder)");
            return 2;
        }
        // The engine stays null if its constructor throws, so the hash lookup below then falls
        // back to an empty dictionary.
        PatchEngine? engine = null; ReleaseManifest? release = null; string result; var code = 0;
        try
        {
            engine = new PatchEngine(args[1], Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodDutch"));
            // Verify throws on a bad signature or manifest, so apply never starts with an
            // unverified release.
            if (args.Length == 3) release = Release.Verify(File.ReadAllBytes(Path.Combine(args[2], "manifest.json")), File.ReadAllBytes(Path.Combine(args[2], "manifest.sig")), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.pem")));
            // The argument check guarantees three arguments for apply, so release has been set
            // here.
            if (args[0] == "apply") engine.Apply(release!, args[2]);
            else if (args[0] == "restore") engine.Restore();
            else if (args[0] == "recover") engine.Recover();
            result = engine.Describe(release);
        }
        catch (Exception e) { result = e.Message; code = 1; }
        var exe = Path.Combine(args[1], "CALLOFDRAGONS.exe");
        var gameVersion = File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "" : "";
        var hashes = new Dictionary<string, string>(); var releaseId = release?.ReleaseId ?? "";
        // With no verified release, the report names the release recorded as installed, if any.
        try { hashes = engine?.Hashes() ?? hashes; if (releaseId == "") releaseId = engine?.Installed?.ReleaseId ?? ""; }
        catch (Exception) { } // Describe reads both as well: the result already says what went wrong
        var report = new Report(args[0], Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "", gameVersion, releaseId, hashes, result, DateTimeOffset.Now);
        Console.WriteLine(JsonSerializer.Serialize(report, Release.Json));
        return code;
    }
}
