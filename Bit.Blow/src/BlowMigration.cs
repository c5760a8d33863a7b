using System.Text.Json.Nodes;

namespace Bit.Blow;

/// <summary>
/// The rewrite of a saved flow document from one version to the next.
/// </summary>
public sealed record BlowMigration(int FromVersion, Func<JsonObject, JsonObject> Migrate);
