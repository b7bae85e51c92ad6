/*
 * Plain data classes that Newtonsoft.Json fills from machine and recipe assets. A machine
 * definition lists its buffers and the pipe ports that feed or drain them. A recipe names its
 * machine and lists ingredients, partial consumptions and conditions. Ingredients and ports refer
 * to buffers by id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;
#nullable enable
namespace IndustrialStory.IndustrialMachines;

/// <summary>JSON asset contracts for industrial machines and their recipes.</summary>
public sealed class IndustrialMachineDefinition
{
    public int schemaVersion = 1;
    public bool enabled = true;
    public string code = string.Empty;
    /// <summary>
    /// The handbook matches this against item codes. A trailing '*' turns it into a prefix match.
    /// </summary>
    public string controller = string.Empty;
    public List<IndustrialBufferDefinition> buffers = [];
    public List<IndustrialPortDefinition> ports = [];
}

public sealed class IndustrialBufferDefinition
{
    public string id = string.Empty;
    public IndustrialBufferKind kind;
    public IndustrialBufferDirection direction;
    public double capacityLitres;
    public int maxStackSize = 64;
    public string? label;
}

public sealed class IndustrialPortDefinition
{
    public string id = string.Empty;
    /// <summary>
    /// Must equal some buffer's id, because the pumps look it up with First, which throws when none
    /// matches.
    /// </summary>
    public string buffer = string.Empty;
    public IndustrialPortAnchor anchor = new();
    public string face = "north";
    public IndustrialBufferDirection direction;
    public double litresPerSecond;
    /// <summary>
    /// Passed as the pressure when this port produces into a pipe.
    /// </summary>
    public double outputPressure = 1;
}

public sealed class IndustrialPortAnchor
{
    public string type = "controller";
    public string? id;
    /// <summary>
    /// Up to three entries (x, y, z) relative to a north-facing block. Missing entries count as 0.
    /// </summary>
    public int[]? offset;
}

public sealed class IndustrialMachineRecipe
{
    public int schemaVersion = 1;
    public bool enabled = true;
    public string code = string.Empty;
    public string machine = string.Empty;
    /// <summary>
    /// The handbook shows this as seconds per batch.
    /// </summary>
    public double durationSeconds = 1;
    public List<IndustrialRecipeIngredient> inputs = [];
    public List<IndustrialRecipeIngredient> outputs = [];
    public List<IndustrialPartialConsumption> partialConsumptions = [];
    public List<IndustrialMachineCondition> conditions = [];
}

public sealed class IndustrialRecipeIngredient
{
    public IndustrialBufferKind kind;
    public string buffer = string.Empty;
    /// <summary>
    /// Solid ingredients are shown by quantity, and all other kinds by litres.
    /// </summary>
    public int quantity;
    public double litres;
    public string code = string.Empty;
    public JsonItemStack? stack;
    public string? temperatureFrom;

    [JsonIgnore]
    public ItemStack? ResolvedStack { get; internal set; }
}

public sealed class IndustrialPartialConsumption
{
    public string id = string.Empty;
    public IndustrialRecipeIngredient input = new();
    public int batches;
    public List<IndustrialRecipeIngredient> completionOutputs = [];
}

public sealed class IndustrialMachineCondition
{
    public string type = string.Empty;
    /// <summary>
    /// Read for "minimumTemperature" conditions when the handbook formats them.
    /// </summary>
    public double celsius;
}
