/*
 * Connects to the XLeveling mod system by reflection, so the code runs whether or not that mod is
 * loaded. Resolve looks up the mod system, the skill and ability members and the metalworking
 * skill once, caching them in static fields shared by every caller. HasBloomeryExpert and
 * AwardCastingExperience then walk the player's SkillSet behavior through those cached members. A
 * reflection failure in either call clears the member it used, so later calls return false or
 * award nothing.
 */
using System.Collections;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace IndustrialStory;

public static class XSkillsIntegration
{
    public const float ToolMoldExpPerUnit = 0.0075f;
    public const float IngotMoldExpMultiplier = 0.25f;
    public const string SplitCounterAttribute = "splitCounter";
    public const int SuppressedSplitCounter = -1073741824;
    const string XLevelingSystemName = "XLib.XLeveling.XLeveling";
    const string MetalworkingSkill = "metalworking";

    /// <summary>
    /// Set before any lookup, so a failed lookup is never retried; the first ICoreAPI to call
    /// Resolve decides the static fields for every later caller.
    /// </summary>
    static bool resolved;
    static ModSystem xLeveling;
    static MethodInfo addExperience;
    static PropertyInfo playerSkills;
    static PropertyInfo playerAbilities;
    static PropertyInfo abilityTier;
    static int metalworkingId = -1;
    static int bloomeryExpertId = -1;

    /// <summary>
    /// Meteoric iron stock and metal masses are excluded from metal recovery experience.
    /// </summary>
    public static bool SuppressesMetalRecovery(ItemStack stack)
    {
        // A null stack or any other collectible returns false.
        return stack?.Collectible is ItemMeteoricIronPiece
            or ItemMeteoricIronDrawn
            or ItemMeteoricIronLayer
            or ItemMetalMass;
    }

    public static bool HasBloomeryExpert(ICoreAPI api, IPlayer byPlayer)
    {
        // Resolve also requires addExperience, so once a failed award has cleared it, this check
        // returns false too.
        if (api == null || byPlayer?.Entity == null || !Resolve(api) || bloomeryExpertId < 0 || playerAbilities == null || abilityTier == null) return false;
        try
        {
            EntityBehavior skillSet = byPlayer.Entity.GetBehavior("SkillSet");
            if (skillSet == null) return false;
            // Skills are indexed by the metalworking id and abilities by the bloomery expert id;
            // an index past the end of a list or a null entry means not learned.
            if (playerSkills.GetValue(skillSet) is not IList skills
                || metalworkingId >= skills.Count
                || skills[metalworkingId] == null) return false;
            if (playerAbilities.GetValue(skills[metalworkingId]) is not IList abilities
                || bloomeryExpertId >= abilities.Count
                || abilities[bloomeryExpertId] == null) return false;
            object tier = abilityTier.GetValue(abilities[bloomeryExpertId]);
            // Only a boxed int tier above 0 counts as learned.
            return tier is int learned && learned > 0;
        }
        catch (Exception exception)
        {
            api.Logger.Warning("[IndustrialStory] Could not read XSkills Bloomery Expert: " + exception.Message);
            // Clearing abilityTier makes every later call return false before any reflection.
            abilityTier = null;
            return false;
        }
    }

    public static void AwardCastingExperience(ICoreAPI api, IPlayer byPlayer, int units, bool ingotOutput)
    {
        if (api == null || byPlayer?.Entity == null || units <= 0) return;
        // Experience is granted only on the server side.
        if (api.Side != EnumAppSide.Server) return;
        if (!Resolve(api)) return;

        // E.g. 100 units into a tool mold give 100 × 0.0075 = 0.75 experience; an ingot mold gives
        // 0.75 × 0.25 = 0.1875.
        float xp = units * ToolMoldExpPerUnit * (ingotOutput ? IngotMoldExpMultiplier : 1f);
        try
        {
            EntityBehavior skillSet = byPlayer.Entity.GetBehavior("SkillSet");
            if (skillSet == null) return;
            if (playerSkills.GetValue(skillSet) is not IList skills || metalworkingId >= skills.Count) return;
            object skill = skills[metalworkingId];
            if (skill == null) return;
            addExperience.Invoke(skill, new object[] { xp, true });
        }
        catch (Exception exception)
        {
            api.Logger.Warning("[IndustrialStory] Could not award XSkills casting experience: " + exception.Message);
            // Clearing addExperience makes Resolve return false from now on, which stops both
            // awards and the bloomery check.
            addExperience = null;
        }
    }

    public static void AwardSmithingExperience(ICoreAPI api, IPlayer byPlayer, int units)
    {
        // Smithing uses the ingot-mold rate, so 40 units give 40 × 0.0075 × 0.25 = 0.075.
        AwardCastingExperience(api, byPlayer, units, true);
    }

    static bool Resolve(ICoreAPI api)
    {
        if (!resolved)
        {
            resolved = true;
            xLeveling = api.ModLoader.GetModSystem(XLevelingSystemName);
            if (xLeveling == null) return false;

            Type xLevelingType = xLeveling.GetType();
            Type playerSkillSetType = xLevelingType.Assembly.GetType("XLib.XLeveling.PlayerSkillSet");
            Type playerSkillType = xLevelingType.Assembly.GetType("XLib.XLeveling.PlayerSkill");
            playerSkills = playerSkillSetType?.GetProperty("PlayerSkills");
            addExperience = playerSkillType?.GetMethod(
                "AddExperience",
                new[] { typeof(float), typeof(bool) });
            playerAbilities = playerSkillType?.GetProperty("PlayerAbilities");
            abilityTier = xLevelingType.Assembly.GetType("XLib.XLeveling.PlayerAbility")?.GetProperty("Tier");
            // Without AddExperience or PlayerSkills nothing can be awarded. playerAbilities and
            // abilityTier may still be null on their own, which HasBloomeryExpert checks.
            if (addExperience == null || playerSkills == null)
            {
                api.Logger.Warning("[IndustrialStory] XSkills player skill API is missing; casting awards no experience.");
                return false;
            }

            object skill = xLevelingType.GetMethod(
                "GetSkill",
                new[] { typeof(string), typeof(bool) })?.Invoke(xLeveling, new object[] { MetalworkingSkill, false });
            if (skill == null)
            {
                api.Logger.Warning("[IndustrialStory] XSkills metalworking skill not found; casting awards no experience.");
                return false;
            }
            // A missing or non-int Id leaves -1, which Resolve treats as failure; a missing
            // BloomeryExpertId disables only HasBloomeryExpert.
            metalworkingId = (skill.GetType().GetProperty("Id")?.GetValue(skill) as int?) ?? -1;
            bloomeryExpertId = (skill.GetType().GetProperty("BloomeryExpertId")?.GetValue(skill) as int?) ?? -1;
        }
        // On later calls this line alone decides, using what the first call cached.
        return addExperience != null && metalworkingId >= 0;
    }
}
