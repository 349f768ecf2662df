/*
 * Immutable record holding an operation's versions, release, hashes, result and check time.
 */
using System;
using System.Collections.Generic;

namespace CodDutch;

public record Report(string Operation, string AppVersion, string GameVersion, string ReleaseId, Dictionary<string, string> Hashes, string Result, DateTimeOffset CheckedAt);
