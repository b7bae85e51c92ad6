/*
 * Stores a map from element code to weight on an item stack's attributes, as a versioned tree plus
 * a silverGrade double that mirrors the Ag entry. Read upgrades stacks that carry only
 * silverGrade, and Write rebuilds both attributes from a composition. Add, PerUnit, Weighted and
 * Drain do the arithmetic on totals: composition fractions are multiplied by item counts, then
 * divided back into per-unit fractions.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace IndustrialStory;

/// <summary>
/// Optional element weights preserved with a metal mass. The silver grade attribute
/// (what casting sand, crucible alloys and /amsilvergrade use) mirrors Ag and wins on read.
/// </summary>
internal static class ByproductContent
{
    const string Key = "advancedgeology:byproductComposition";
    const string LegacyKey = "silverGrade";

    public static Dictionary<string, double> Read(ItemStack? stack)
    {
        var content = new Dictionary<string, double>(StringComparer.Ordinal);
        var attributes = stack?.Attributes;
        if (attributes == null) return content;

        var tree = attributes.GetTreeAttribute(Key);
        // Only version 1 is understood; any other or missing version falls to the path below,
        // which deletes the tree.
        if (tree != null && tree.GetInt("version", -1) == 1)
        {
            var elements = tree.GetTreeAttribute("elements");
            if (elements != null)
            {
                foreach (var entry in elements)
                {
                    double weight = elements.GetDecimal(entry.Key, 0);
                    if (double.IsFinite(weight) && weight > 0) content[entry.Key] = weight;
                }
            }
            // Whenever silverGrade exists, its raw value replaces Ag, even if the tree's Ag
            // differs.
            if (attributes.HasAttribute(LegacyKey)) content["Ag"] = attributes.GetDouble(LegacyKey);
            return content;
        }

        attributes.RemoveAttribute(Key);
        double legacy = attributes.GetDouble(LegacyKey, 0);
        if (double.IsFinite(legacy) && legacy > 0) content["Ag"] = legacy;
        // Read changes the stack here. A stack with silverGrade 0.3 and no tree returns {Ag: 0.3}
        // and is rewritten with a version 1 tree holding Ag 0.3.
        if (attributes.HasAttribute(LegacyKey)) Write(stack!, content);
        return content;
    }

    public static void Write(ItemStack stack, IReadOnlyDictionary<string, double> composition)
    {
        var attributes = stack?.Attributes;
        if (attributes == null) return;
        double silver = composition.GetValueOrDefault("Ag");
        // silverGrade is written only for a positive Ag and removed otherwise.
        if (silver > 0) attributes.SetDouble(LegacyKey, silver); else attributes.RemoveAttribute(LegacyKey);

        var elements = new TreeAttribute();
        foreach (var (code, weight) in composition)
        {
            if (!string.IsNullOrWhiteSpace(code) && double.IsFinite(weight) && weight > 0) elements.SetDouble(code, weight);
        }
        // An empty composition removes the tree entirely instead of storing an empty one.
        if (elements.Count == 0)
        {
            attributes.RemoveAttribute(Key);
            return;
        }

        var tree = new TreeAttribute();
        tree.SetInt("version", 1);
        tree.SetAttribute("elements", elements);
        attributes[Key] = tree;
    }

    public static void Add(
        Dictionary<string, double> totals,
        IReadOnlyDictionary<string, double> composition,
        double weight)
    {
        if (weight <= 0) return;
        foreach (var (code, fraction) in composition)
        {
            if (!double.IsFinite(fraction) || fraction <= 0) continue;
            // E.g. an Ag fraction of 0.02 with weight 10 adds 0.2 to the Ag total.
            double addition = fraction * weight;
            totals[code] = totals.GetValueOrDefault(code) + addition;
        }
    }

    public static Dictionary<string, double> PerUnit(
        IReadOnlyDictionary<string, double> totals,
        double units)
    {
        var composition = new Dictionary<string, double>(StringComparer.Ordinal);
        // Zero or negative units yield an empty composition instead of a division.
        if (units <= 0) return composition;
        foreach (var (code, weight) in totals)
        {
            if (double.IsFinite(weight) && weight > 0) composition[code] = weight / units;
        }
        return composition;
    }

    /// <summary>
    /// Copies the byproduct composition from one metal batch to its split output, weighting
    /// the source by its count and spreading it over the output count.
    /// </summary>
    public static void Transfer(
        ItemStack? source,
        ItemStack? destination,
        double inputCount = 1,
        double outputCount = 1)
    {
        // Example: a source with Ag 0.02, inputCount 10 and outputCount 4 gives an Ag total of 0.2
        // and writes Ag 0.05 per output. A null destination reaches Write, which ignores it.
        Write(destination!, PerUnit(Weighted(Read(source), inputCount), outputCount));
    }

    public static Dictionary<string, double> Weighted(
        IReadOnlyDictionary<string, double> composition,
        double count)
    {
        var weighted = new Dictionary<string, double>(StringComparer.Ordinal);
        Add(weighted, composition, count);
        return weighted;
    }

    public static void Drain(Dictionary<string, double> totals, double fraction)
    {
        // A fraction of 1 or more clears everything. Smaller fractions scale each weight by 1 -
        // fraction, so 0.25 leaves 0.75 of every total.
        if (fraction >= 1)
        {
            totals.Clear();
            return;
        }
        foreach (var code in totals.Keys.ToArray()) totals[code] *= 1 - fraction;
    }

    public static TreeAttribute ToTree(IReadOnlyDictionary<string, double> totals)
    {
        var elements = new TreeAttribute();
        foreach (var (code, weight) in totals)
        {
            if (double.IsFinite(weight) && weight > 0) elements.SetDouble(code, weight);
        }
        return elements;
    }

    public static Dictionary<string, double> FromTree(ITreeAttribute? tree)
    {
        var totals = new Dictionary<string, double>(StringComparer.Ordinal);
        if (tree == null) return totals;
        foreach (var element in tree)
        {
            double weight = tree.GetDecimal(element.Key, 0);
            // Uses the same finite, positive filter as ToTree, so those entries round-trip through
            // the two methods.
            if (double.IsFinite(weight) && weight > 0) totals[element.Key] = weight;
        }
        return totals;
    }
}
