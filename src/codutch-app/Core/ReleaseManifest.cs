using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CodDutch;

public record Report(string Operation, string AppVersion, string GameVersion, string ReleaseId, Dictionary<string, string> Hashes, string Result, DateTimeOffset CheckedAt);
