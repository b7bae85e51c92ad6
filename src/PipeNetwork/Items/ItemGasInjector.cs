/*
 * Defines a held item that injects a chosen volume of a chosen gas medium into the pipe network at
 * the targeted block, acting on the server only. The volume is chosen through tool modes: the
 * index into PipeGasInjection.Volumes is stored in the itemstack attributes. The medium code is
 * stored as a string and changed with shift-use. The tool-mode buttons are built once per API,
 * cached in the object cache, and disposed on unload.
 */
using System.Text;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace IndustrialStory.PipeNetwork.Items;

public class ItemGasInjector : Item
{
    private const string ModeKey = "toolMode";
    private const string MediumKey = "mediumCode";
    /// <summary>
    /// This array is shared through the object cache, so every instance of the item returns the
    /// same buttons. It is null after unload.
    /// </summary>
    private SkillItem[] volumeModes;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // Register the variant icon drawer once per API lifetime; sharing one SkillItem array
        // also avoids allocating a fresh set of tool-mode buttons on every GetToolModes() call.
        volumeModes = ObjectCacheUtil.GetOrCreate(api, "industrialstory:gasinjector-modes", () =>
        {
            // Builds one mode per entry in Volumes. Each code is the volume with no decimals plus
            // "l", so a volume of 10 gives "10l".
            var modes = new SkillItem[PipeGasInjection.Volumes.Length];
            for (var index = 0; index < modes.Length; index++)
            {
                var volume = PipeGasInjection.Volumes[index];
                modes[index] = new SkillItem
                {
                    Code = new AssetLocation($"{volume:0}l"),
                    Name = Lang.Get("industrialstory:gasinjector-mode", volume)
                };
                // Icons are attached only on the client, because drawing them needs the client
                // API. The server keeps plain SkillItems.
                if (api is ICoreClientAPI capi)
                {
                    var label = $"{volume:0}";
                    modes[index] = modes[index].WithIcon(capi, (context, x, y, width, height, rgba) =>
                        DrawVolumeIcon(context, x, y, width, height, rgba, label));
                }
            }

            return modes;
        });
    }
    public override void OnUnloaded(ICoreAPI api)
    {
        // Disposes the cached buttons and removes the cache entry, so the next OnLoaded builds a
        // fresh set.
        if (api.ObjectCache.TryGetValue("industrialstory:gasinjector-modes", out var cached) &&
            cached is SkillItem[] modes)
        {
            foreach (var mode in modes)
                mode?.Dispose();
            api.ObjectCache.Remove("industrialstory:gasinjector-modes");
        }
        volumeModes = null;
        base.OnUnloaded(api);
    }
    /// <summary>
    /// Centres the label's ink box rather than its text origin by subtracting half its extent plus
    /// its bearing. For example, with a width of 48, a text width of 20 and an XBearing of 1, the
    /// text starts at x + 24 − 11 = x + 13.
    /// </summary>
    private static void DrawVolumeIcon(Context context, int x, int y, float width, float height, double[] rgba,
        string label)
    {
        context.SetSourceRGBA(rgba[0], rgba[1], rgba[2], rgba[3]);
        context.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        context.SetFontSize(height * .62);
        var extents = context.TextExtents(label);
        context.MoveTo(
            x + width / 2f - (extents.Width / 2.0 + extents.XBearing),
            y + height / 2f - (extents.Height / 2.0 + extents.YBearing));
        context.ShowText(label);
    }

    public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        => volumeModes;

    /// <summary>
    /// With no stored mode, the default is the last Volumes entry. The value is clamped so that a
    /// stored index past the end of Volumes still reads as a valid mode. A stack that is null
    /// yields 0.
    /// </summary>
    public override int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection)
        => GameMath.Clamp(slot.Itemstack?.Attributes.GetInt(ModeKey, PipeGasInjection.Volumes.Length - 1) ?? 0,
            0, PipeGasInjection.Volumes.Length - 1);
    /// <summary>
    /// The index is stored as given; GetToolMode clamps it when it is read.
    /// </summary>
    public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        => slot.Itemstack?.Attributes.SetInt(ModeKey, toolMode);
    public double SelectedLitres(ItemSlot slot)
        => PipeGasInjection.Volumes[GetToolMode(slot, null, null)];
    /// <summary>
    /// Falls back to the first listed medium when the stored code is missing or no longer listed.
    /// It returns an empty string only when there are no media at all.
    /// </summary>
    public string SelectedMedium(ItemSlot slot)
    {
        var stored = slot.Itemstack?.Attributes.GetString(MediumKey) ?? "";
        var media = PipeGasInjection.MediumCodes();
        if (media.Contains(stored)) return stored;
        return media.Count > 0 ? media[0] : "";
    }
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        // Handling is set before the side check, so the client also suppresses the default
        // interaction even though only the server acts.
        handling = EnumHandHandling.PreventDefault;
        if (byEntity.World.Side != EnumAppSide.Server) return;
        if (byEntity is not EntityPlayer { Player: IServerPlayer player }) return;
        if (byEntity.Controls.ShiftKey) { CycleMedium(slot, player); return; }
        if (blockSel is null)
        {
            Notify(player, Lang.Get("industrialstory:gasinjector-needstarget"));
            return;
        }
        var medium = SelectedMedium(slot);
        if (string.IsNullOrEmpty(medium)) { Notify(player, Lang.Get("industrialstory:gasinjector-nomedia")); return; }
        // The message from TryInject is sent to the player whether or not the injection succeeds.
        PipeGasInjection.TryInject(api, blockSel.Position, medium, SelectedLitres(slot), out var message);
        Notify(player, message);
    }

    private void CycleMedium(ItemSlot slot, IServerPlayer player)
    {
        var media = PipeGasInjection.MediumCodes();
        if (media.Count == 0) { Notify(player, Lang.Get("industrialstory:gasinjector-nomedia")); return; }
        // Steps to the next medium and wraps around: with 3 media and the current one at index 2,
        // (2 + 1) % 3 gives 0.
        var index = (media.IndexOf(SelectedMedium(slot)) + 1) % media.Count;
        if (slot.Itemstack is null) return;
        slot.Itemstack.Attributes.SetString(MediumKey, media[index]);
        // Marks the slot dirty so that the changed attribute reaches the client.
        slot.MarkDirty();
        Notify(player, Lang.Get("industrialstory:gasinjector-selected", media[index]));
    }
    private static void Notify(IServerPlayer player, string message)
        => player.SendMessage(GlobalConstants.CurrentChatGroup, message,
            EnumChatType.Notification);
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // The tooltip reads the same clamped volume and fallback medium that an injection would
        // use.
        dsc.AppendLine(Lang.Get("industrialstory:gasinjector-info-volume", SelectedLitres(inSlot)));
        dsc.AppendLine(Lang.Get("industrialstory:gasinjector-info-medium", SelectedMedium(inSlot)));
        dsc.AppendLine(Lang.Get("industrialstory:gasinjector-info-usage"));
    }
}
