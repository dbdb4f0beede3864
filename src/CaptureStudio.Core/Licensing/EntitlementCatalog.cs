using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaptureStudio.Core.Licensing;

/// <summary>One capability. The id is what code and server agree on.</summary>
public sealed record FeatureDefinition(string Id, string Name, string Description);

/// <summary>
/// One named edition: the set of capabilities it grants, as a dictionary of
/// feature ids.
/// </summary>
public sealed record EditionDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;

    /// <summary>feature id → granted</summary>
    public Dictionary<string, bool> Features { get; init; } = new();
}

/// <summary>
/// What the Licence API serves: what each edition means, what to call each
/// feature. Code looks an edition up by id with <see cref="Edition"/>.
/// </summary>
public sealed record EntitlementCatalog
{
    public int Version { get; init; }
    /// <summary>
    /// Names the edition enforced when no paid licence is; callers resolve it through Edition, so
    /// it should match an id in Editions.
    /// </summary>
    public required string FreeEdition { get; init; }
    public string PlansUrl { get; init; } = string.Empty;
    public string AccountUrl { get; init; } = string.Empty;
    // Where activation, checking in and deactivation live, as advertised by
    // the catalogue.
    public string LicenceApiUrl { get; init; } = string.Empty;
    public string UpdateFeedUrl { get; init; } = string.Empty;

    /// <summary>For how long a copy that cannot reach the server keeps what it
    /// last proved, in days.</summary>
    public int GraceDays { get; init; } = 14;

    /// <summary>
    /// Both lists start empty, so a catalogue that omits them still deserializes and Edition simply
    /// finds nothing.
    /// </summary>
    public List<FeatureDefinition> Features { get; init; } = new();
    public List<EditionDefinition> Editions { get; init; } = new();

    /// <summary>
    /// Matching ignores case, and the first edition listed wins if two ids differ only in case; an
    /// unknown id gives null rather than an exception.
    /// </summary>
    public EditionDefinition? Edition(string id) => Editions.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
}
