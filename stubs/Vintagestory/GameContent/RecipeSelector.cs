// Stand-in for the Vintage Story API and game content (skill item grid, recipe selection dialog), written from the mod's callers.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>A grid of choices; a click on one calls back with its index.</summary>
    public class GuiElementSkillItemGrid : GuiElement
    {
        public readonly List<SkillItem> SkillItems;
        public readonly Action<int> OnSlotClick;
        public GuiElementSkillItemGrid(ICoreClientAPI capi, List<SkillItem> skillItems, int columns, int rows, Action<int> onSlotClick, ElementBounds bounds) : base(capi, bounds)
        {
            SkillItems = skillItems;
            OnSlotClick = onSlotClick;
        }
    }

    public static class GuiComposerHelpers
    {
        public static GuiComposer AddSkillItemGrid(this GuiComposer composer, List<SkillItem> skillItems, int columns, int rows, Action<int> onSlotClick, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new GuiElementSkillItemGrid(composer.Api, skillItems, columns, rows, onSlotClick, bounds), key);
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>Offers the given outputs as choices: a pick calls back with its index and closes; closing without one cancels.</summary>
    public class GuiDialogBlockEntityRecipeSelector : GuiDialogGeneric
    {
        private readonly Action<int> onSelectedRecipe;
        private readonly Action onCancelSelect;
        private bool didSelect;

        public GuiDialogBlockEntityRecipeSelector(string DialogTitle, ItemStack[] recipeOutputs, Action<int> onSelectedRecipe, Action onCancelSelect, BlockPos blockEntityPos, ICoreClientAPI capi) : base(DialogTitle, capi)
        {
            this.onSelectedRecipe = onSelectedRecipe;
            this.onCancelSelect = onCancelSelect;
            var items = recipeOutputs.Select(stack => new SkillItem { Code = stack.Collectible.Code, Name = stack.GetName() }).ToList();
            int columns = Math.Min(items.Count, 8);
            SingleComposer = capi.Gui.CreateCompo("toolmodeselect" + blockEntityPos, ElementStdBounds.AutosizedMainDialog)
                .AddDialogTitleBar(DialogTitle, () => TryClose())
                .AddSkillItemGrid(items, columns, (items.Count + columns - 1) / Math.Max(1, columns), OnSlotClick, ElementBounds.Fixed(0, 30, columns * 50, 50), "skillitemgrid")
                .Compose();
        }

        private void OnSlotClick(int index)
        {
            didSelect = true;
            onSelectedRecipe(index);
            TryClose();
        }

        public override void OnGuiClosed()
        {
            if (!didSelect) onCancelSelect();
        }
    }
}
