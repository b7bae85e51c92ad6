/*
 * Protobuf message holding an array of recipe JSON texts as field 1, the same shape
 * BlastFurnaceRecipeRegistry.SyncJsons holds and LoadFromSync accepts.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using ProtoBuf;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory;

[ProtoContract]
public class BlastFurnaceRecipeSyncPacket
{
    [ProtoMember(1)] public string[]? Jsons;
}
