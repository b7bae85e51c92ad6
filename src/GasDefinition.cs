/*
 * Holds one gas's code, formula and handbook item code, plus the handbook item that the registry
 * resolves later.
 */
using Vintagestory.API.Common;

namespace IndustrialStory;

public sealed class GasDefinition(
    string code,
    string formula,
    string handbookItemCode)
{
    public string Code { get; } = code;

    public string Formula { get; } = formula;

    public string HandbookItemCode { get; } = handbookItemCode;

    public Item? HandbookItem { get; internal set; }
}
