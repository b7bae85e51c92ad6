/*
 * Holds pipe medium definitions keyed by their exact code, each with a phase. Register accepts
 * only codes that contain a colon and replaces any earlier entry with the same code. Lookups are
 * ordinal and case-sensitive, while AreCompatible compares codes ignoring case.
 */
using System;
using System.Collections.Generic;

namespace IndustrialStory.PipeNetwork.Model;

public sealed record PipeMediumDefinition(string Code, PipeMediumPhase Phase);

public sealed class PipeMediumRegistry
{
    private readonly Dictionary<string, PipeMediumDefinition> definitions =
        new(StringComparer.Ordinal);

    public IEnumerable<PipeMediumDefinition> All => definitions.Values;
    public int Count => definitions.Count;

    public void Clear() => definitions.Clear();

    public void Register(PipeMediumDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(definition.Code) || !definition.Code.Contains(':'))
            throw new ArgumentException("Pipe medium codes must be domain-qualified.", nameof(definition));
        definitions[definition.Code] = definition;
    }

    public bool TryGet(string code, out PipeMediumDefinition? definition)
        => definitions.TryGetValue(code, out definition);

    /// <summary>
    /// A null or empty current code is compatible with any incoming medium.
    /// </summary>
    public bool AreCompatible(string? currentCode, string incomingCode)
        => string.IsNullOrEmpty(currentCode) || string.Equals(currentCode, incomingCode, StringComparison.OrdinalIgnoreCase);
}
