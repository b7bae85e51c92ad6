// The console that plays the game's part: starts IndustrialStory in the game's stand-in, reads lines from standard input,
// runs them as the one joined player and prints what the game would show.
using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;

namespace IndustrialStory.Console;

public static class Program
{
    /// <summary>
    /// Each verb receives the host and the whole word array, with a[0] being the verb itself.
    /// Positions take three integers from a given index, and a facing may follow them. For example,
    /// "place stone 1 2 3 north" gives the code a[1], Pos(a, 2) = (1, 2, 3) and Face(a, 5) = north.
    /// In "crucible", a[4] is read as a percentage, so 25 becomes 0.25. "slot" with no count passes
    /// int.MaxValue. A missing or unparsable word throws, and Run turns that into an error line.
    /// </summary>
    public static readonly Dictionary<string, Func<GameHost, string[], string>> Verbs = new()
    {
        ["give"] = (host, a) => $"Gave {host.Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1)}",
        ["crucible"] = (host, a) => $"Gave {host.GiveCrucible(a[1], int.Parse(a[2]), float.Parse(a[3], CultureInfo.InvariantCulture), a.Length > 4 ? int.Parse(a[4]) / 100.0 : 0)}",
        ["ground"] = (host, a) => "On the ground: " + string.Join(", ", host.Server.WorldImpl.LoadedEntities.OfType<EntityItem>().Where(e => e.Alive).Select(e => Show(e.Itemstack))),
        ["select"] = (host, a) => { host.Select(int.Parse(a[1])); return Hand(host); },
        ["hand"] = (host, a) => Hand(host),
        ["place"] = (host, a) => host.Place(a[1], Pos(a, 2), Face(a, 5)) is string failure ? "Could not place: " + failure : "Placed " + a[1],
        ["use"] = (host, a) => $"Used: {host.Use(Pos(a, 1), Face(a, 4), a.Contains("shift"), a.Contains("ctrl"), Hold(a), Box(a))}",
        ["break"] = (host, a) => { host.Break(Pos(a, 1)); return "Broke " + Pos(a, 1); },
        ["look"] = (host, a) => { host.Look(Pos(a, 1), Face(a, 4)); return "Looking at " + Pos(a, 1); },
        ["tp"] = (host, a) => { host.Teleport(double.Parse(a[1], CultureInfo.InvariantCulture), double.Parse(a[2], CultureInfo.InvariantCulture), double.Parse(a[3], CultureInfo.InvariantCulture)); return "Moved"; },
        ["wait"] = (host, a) => { host.Wait(double.Parse(a[1], CultureInfo.InvariantCulture)); return $"Waited {a[1]} s"; },
        ["ignite"] = (host, a) => $"Ignited: {host.Ignite(Pos(a, 1), Face(a, 4))}",
        ["drop"] = (host, a) => $"Dropped {(host.Drop(Pos(a, 1), a.Length > 4 ? int.Parse(a[4]) : 1) as EntityItem)?.Itemstack.ToString() ?? "nothing"}",
        ["bellows"] = (host, a) => $"Blew air: {host.Bellows(Pos(a, 1), Face(a, 4), a.Length > 5 ? float.Parse(a[5], CultureInfo.InvariantCulture) : 1)}",
        ["light"] = (host, a) => "Block light: " + host.Server.World.BlockAccessor.GetLightLevel(Pos(a, 1), EnumLightLevelType.OnlyBlockLight),
        ["info"] = (host, a) => { var (server, client) = host.Info(Pos(a, 1)); return "[server] " + server + "\n[client] " + client; },
        ["handbook"] = (host, a) => ClientScreen.Handbook(host, a[1]),
        ["help"] = (host, a) => ClientScreen.BlockHelp(host, Pos(a, 1)),
        ["dialog"] = (host, a) => ClientScreen.Dialogs(host),
        ["slot"] = (host, a) => ClientScreen.MoveSlot(host, int.Parse(a[1]), a[2] == "put", a.Length > 3 ? int.Parse(a[3]) : int.MaxValue),
        ["close"] = (host, a) => ClientScreen.CloseDialogs(host),
        ["pick"] = (host, a) => ClientScreen.Pick(host, a[1]),
        ["toolmode"] = (host, a) => "Tool mode: " + host.SetToolMode(int.Parse(a[1])),
        ["craft"] = (host, a) => host.Craft() is ItemStack made ? "Crafted " + made : "No grid recipe matches",
    };

    public static void Main(string[] args)
    {
        // The host is built from the two assemblies' types. Then each command-line argument is
        // added as an asset root before Start is called.
        using var host = new GameHost(typeof(ExpandedLib.Blocks.Networks.BlockNetworkModSystem).Assembly, typeof(GasSystem).Assembly);
        foreach (string assetRoot in args) host.Assets.AddRoot(assetRoot);
        host.Start();
        System.Console.WriteLine("Mod systems started: " + string.Join(", ", host.Server.ModLoader.Systems.Select(s => s.GetType().Name)));
        // Only the non-null entries of the item list are counted.
        System.Console.WriteLine($"Block types loaded: {host.Server.World.Blocks.Count - 1}, item types loaded: {host.Server.World.Items.Count(i => i != null)}");
        // These hold how many chat and client messages have already been printed. After each input
        // line, only the messages added since the previous line are echoed, and then both counts
        // are moved to the current list sizes.
        int seenServer = 0, seenClient = 0;
        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            // Lines are trimmed first. Blank lines and lines starting with '#' are skipped without
            // being echoed, so an input script can carry its own notes.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            System.Console.WriteLine("> " + line);
            System.Console.WriteLine(Run(host, line));
            foreach (string message in host.ServerPlayer.Messages.Skip(seenServer)) System.Console.WriteLine("  (chat) " + message);
            foreach (string message in host.Client.ShownMessages.Skip(seenClient)) System.Console.WriteLine("  (client) " + message);
            seenServer = host.ServerPlayer.Messages.Count;
            seenClient = host.Client.ShownMessages.Count;
        }
    }

    /// <summary>
    /// A line starting with '/' goes to the host as a chat command and comes back as its status and
    /// message. Any other line is split on spaces, and its first word picks a verb. Format, index
    /// and argument exceptions become "Error: …" text so the read loop keeps going; other
    /// exceptions leave Run.
    /// </summary>
    public static string Run(GameHost host, string line)
    {
        try
        {
            if (line.StartsWith('/'))
            {
                TextCommandResult result = host.Command(line);
                return $"[{result.Status}] {result.StatusMessage}";
            }
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An unknown first word is answered with the list of every registered verb.
            return Verbs.TryGetValue(words[0], out var verb) ? verb(host, words) : "Unknown verb: " + words[0] + " (verbs: " + string.Join(", ", Verbs.Keys) + ")";
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            return "Error: " + e.Message;
        }
    }

    /// <summary>
    /// Reads three consecutive integers starting at index i; the caller's index must leave room for
    /// all three.
    /// </summary>
    private static BlockPos Pos(string[] a, int i) => new BlockPos(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));

    /// <summary>
    /// Returns null when no word stands at index i or when the word names no facing.
    /// </summary>
    private static BlockFacing Face(string[] a, int i) => a.Length > i && BlockFacing.FromCode(a[i]) is BlockFacing face ? face : null;

    /// <summary>
    /// The first word starting with "hold=" sets the value, so "hold=1.5" gives 1.5, and without
    /// such a word it is 0. Flags like "shift" and "ctrl" may appear anywhere in the line.
    /// </summary>
    private static float Hold(string[] a)
        => a.FirstOrDefault(w => w.StartsWith("hold=")) is string hold ? float.Parse(hold.Substring(5), CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// Same scheme as Hold with an integer: "box=3" gives 3, and without such a word it is 0.
    /// </summary>
    private static int Box(string[] a) => a.FirstOrDefault(w => w.StartsWith("box=")) is string box ? int.Parse(box.Substring(4)) : 0;

    private static string Hand(GameHost host) => "In hand: " + (host.HeldSlot().Itemstack is ItemStack held ? Show(held) : "nothing");

    /// <summary>
    /// A stack carrying a silver grade gets it appended as parts per hundred, with at most two
    /// decimals: 0.1234 shows as "12.34 per 100".
    /// </summary>
    private static string Show(ItemStack stack)
        => stack + (stack.Attributes.HasAttribute("silverGrade") ? $" (silver {stack.Attributes.GetDouble("silverGrade") * 100:0.##} per 100)" : "");
}
