using ProtoBuf;

namespace IndustrialStory
{
    /// <summary>The apparatus recipe files as the server loaded them: one domain and JSON text per file.</summary>
    [ProtoContract]
    public class ApparatusRecipeSyncPacket
    {
        /// <summary>
        /// Domains[i] belongs with Jsons[i], so both arrays keep equal length.
        /// </summary>
        [ProtoMember(1)]
        public string[] Domains;
        [ProtoMember(2)]
        public string[] Jsons;
    }
}
