// Stand-in for the Vintage Story game's asset manager: reads the assets folders of the game and of each loaded mod.
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace Vintagestory.Host
{
    public class HostAsset : IAsset
    {
        public HostAsset(AssetLocation location, string filePath)
        {
            Location = location;
            FilePath = filePath;
        }

        public AssetLocation Location { get; }
        public string FilePath { get; }
        public byte[] Data => File.ReadAllBytes(FilePath);
        public string ToText() => Encoding.UTF8.GetString(Data).TrimStart('\uFEFF');
        public T ToObject<T>(JsonSerializerSettings settings = null) => JsonUtil.ToObject<T>(ToText(), Location.Domain, settings);
    }

    /// <summary>All asset files under "assets/&lt;domain&gt;/" of each root folder, by location.</summary>
    public class HostAssetManager : IAssetManager
    {
        private readonly SortedDictionary<string, HostAsset> assets = new(StringComparer.Ordinal);

        public void AddRoot(string assetsFolder)
        {
            if (!Directory.Exists(assetsFolder)) return;
            foreach (string domainDir in Directory.GetDirectories(assetsFolder))
            {
                string domain = Path.GetFileName(domainDir).ToLowerInvariant();
                foreach (string file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
                {
                    string path = Path.GetRelativePath(domainDir, file).Replace('\\', '/').ToLowerInvariant();
                    var location = new AssetLocation(domain, path);
                    assets[location.ToString()] = new HostAsset(location, file);
                }
            }
        }

        public IEnumerable<HostAsset> All => assets.Values;

        /// <summary>
        /// loadAsset is ignored here, and Data is read from the file again on each access. The
        /// game's asset manager returns the asset either way but loads its data only when loadAsset
        /// is true.
        /// </summary>
        public IAsset TryGet(AssetLocation location, bool loadAsset = true)
            => assets.TryGetValue(location.ToString(), out HostAsset asset) ? asset : null;

        public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
            => assets.Values.Where(a => a.Location.Path.StartsWith(pathBegins, StringComparison.Ordinal) && (domain == null || a.Location.Domain == domain)).Cast<IAsset>().ToList();

        public Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null)
        {
            var result = new Dictionary<AssetLocation, T>();
            foreach (HostAsset asset in GetMany(pathBegins, domain).Cast<HostAsset>())
            {
                if (!asset.Location.Path.EndsWith(".json")) continue;
                try
                {
                    result[asset.Location] = asset.ToObject<T>();
                }
                catch (Exception e)
                {
                    logger.Error("Failed loading asset {0}: {1}", asset.Location, e.Message);
                }
            }
            return result;
        }
    }
}
