/*
 * Keeps gas definitions keyed by their code, compared ordinally. LoadAssets clears the registry
 * and fills it from every config/gases asset, where each asset holds either one definition or an
 * array of them. Entries that fail validation or repeat an existing code are logged and skipped.
 * ResolveHandbookItems then looks up each loaded definition's handbook item in the world, so it
 * only covers gases registered before it runs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace IndustrialStory;

public sealed class GasRegistry
{
    private readonly Dictionary<string, GasDefinition> definitions =
        new(StringComparer.Ordinal);

    public IEnumerable<GasDefinition> All => definitions.Values;

    public int Count => definitions.Count;

    public void Clear()
    {
        definitions.Clear();
    }

    public void Register(GasDefinition definition)
    {
        // The gas code and its handbook item code must both pass the same validation. A duplicate
        // code throws instead of replacing the first entry.
        ArgumentNullException.ThrowIfNull(definition);
        ValidateCode(definition.Code, nameof(definition));
        ValidateCode(definition.HandbookItemCode, nameof(definition));

        if (!definitions.TryAdd(definition.Code, definition))
        {
            throw new InvalidOperationException(
                $"Gas '{definition.Code}' is already registered.");
        }
    }

    public bool TryGet(string code, out GasDefinition? definition)
    {
        return definitions.TryGetValue(code, out definition);
    }

    public void LoadAssets(ICoreAPI api)
    {
        // Reloading starts from empty, so definitions from an earlier load do not linger.
        Clear();

        foreach ((AssetLocation location, JToken token) in
            api.Assets.GetMany<JToken>(api.Logger, "config/gases"))
        {
            // An array file registers each element separately, so one bad entry does not stop the
            // others.
            if (token is JArray array)
            {
                foreach (JToken entry in array)
                {
                    RegisterAsset(api.Logger, location, entry);
                }

                continue;
            }

            RegisterAsset(api.Logger, location, token);
        }

        api.Logger.Event("[IS] {0} gases registered", Count);
    }

    public void ResolveHandbookItems(IWorldAccessor world)
    {
        foreach (GasDefinition definition in definitions.Values)
        {
            definition.HandbookItem = world.GetItem(
                new AssetLocation(definition.HandbookItemCode));

            // A missing item is logged and leaves HandbookItem null instead of throwing.
            if (definition.HandbookItem is null)
            {
                world.Logger.Error(
                    "[IS] Gas '{0}' references missing handbook item '{1}'",
                    definition.Code,
                    definition.HandbookItemCode);
            }
        }
    }

    private void RegisterAsset(
        ILogger logger,
        AssetLocation location,
        JToken token)
    {
        // Any failure here, including validation and duplicate errors thrown by Register, is
        // caught and logged with the asset location, so loading continues.
        try
        {
            var json = token.ToObject<JsonGasDefinition>()
                ?? throw new InvalidOperationException(
                    "Definition is empty.");

            Register(new GasDefinition(
                json.Code,
                json.Formula,
                json.HandbookItemCode));
        }
        catch (Exception exception)
        {
            logger.Error(
                "[IS] Could not register gas definition from '{0}': {1}",
                location,
                exception.Message);
        }
    }

    private static void ValidateCode(string code, string parameterName)
    {
        // A code must be non-blank, contain a colon, and already be lowercase. For example,
        // "steam" fails the colon check and "game:Steam" fails the lowercase check.
        if (string.IsNullOrWhiteSpace(code) || !code.Contains(':'))
        {
            throw new ArgumentException(
                "Gas codes must be domain-qualified.",
                parameterName);
        }

        if (!string.Equals(code, code.ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Gas codes must be lowercase.",
                parameterName);
        }

        // An AssetLocation is built from the code so its own parsing runs on it; the result is
        // discarded.
        _ = new AssetLocation(code);
    }

    private sealed class JsonGasDefinition
    {
        /// <summary>
        /// Empty defaults make a missing JSON field fail ValidateCode when the definition is
        /// registered.
        /// </summary>
        public string Code { get; set; } = "";

        public string Formula { get; set; } = "";

        public string HandbookItemCode { get; set; } = "";
    }
}
