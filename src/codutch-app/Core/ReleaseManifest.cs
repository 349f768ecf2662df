using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CodDutch;

public record PatchFile(string Path, string Artifact, string OriginalSha256, string PatchedSha256, long Size, string GameVersion);
public record PatchEntry(string Archive, string Id, string Revision, int Words);
public record AppArtifact(string Artifact, string Sha256, long Size, string Version);
public record ReleaseManifest(int Schema, string ReleaseId, string Notes, bool Poc, PatchFile[] Files, PatchEntry[] Entries, AppArtifact App);
public record Report(string Operation, string AppVersion, string GameVersion, string ReleaseId, Dictionary<string, string> Hashes, string Result, DateTimeOffset CheckedAt);
