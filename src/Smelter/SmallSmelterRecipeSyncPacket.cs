/*
 * Carries four kinds of recipes as arrays of JSON strings, serialized with protobuf; field numbers
 * 1 to 4 fix each array's place in the serialized data.
 */
using HarmonyLib;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    [ProtoContract]
    public class SmallSmelterRecipeSyncPacket
    {
        [ProtoMember(1)]
        public string[] SmelterJsons;
        [ProtoMember(2)]
        public string[] BloomeryJsons;
        [ProtoMember(3)]
        public string[] RetortJsons;
        [ProtoMember(4)]
        public string[] DistillationJsons;
    }
}
