// Stand-in for the Vintage Story API (Vintagestory.API.Common): chat commands and their argument parsers, written from the mod's callers.

namespace Vintagestory.API.Common
{
    public static class Privilege
    {
        public const string gamemode = "gamemode";
    }

    public enum EnumCommandStatus { NoSuchCommand, Success, Error, UnknownOrInvalidArgs }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;

        /// <summary>
        /// The data argument is dropped in this stub, whereas the game's TextCommandResult keeps it
        /// in its Data field.
        /// </summary>
        public static TextCommandResult Success(string message = "", object data = null) => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };
        /// <summary>
        /// The errorCode argument is ignored here, whereas the game's TextCommandResult stores it
        /// in its ErrorCode field.
        /// </summary>
        public static TextCommandResult Error(string message, string errorCode = "") => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    public class Caller
    {
        public IPlayer Player;
    }

    public enum EnumParseResult { Good, Bad }

    /// <summary>One argument of a command: reads its value from the rest of the command line.</summary>
    public interface ICommandArgumentParser
    {
        string ArgumentName { get; }
        bool IsMissing { get; set; }
        object GetValue();
        EnumParseResult TryProcess(TextCommandCallingArgs args);
    }

    public class CmdArgs
    {
        private readonly List<string> words;
        public CmdArgs(string joinedArgs) { words = joinedArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); }
        public string PopWord(string defaultValue = null)
        {
            if (words.Count == 0) return defaultValue;
            string word = words[0];
            words.RemoveAt(0);
            return word;
        }
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public CmdArgs RawArgs;
        public List<ICommandArgumentParser> Parsers = new List<ICommandArgumentParser>();
        public object[] Values = System.Array.Empty<object>();

        public object this[int index] => Values[index];
    }

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand WithArgs(params ICommandArgumentParser[] args);
        IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler);
    }

    public interface IChatCommandApi
    {
        IChatCommand Create(string commandName);
        CommandArgumentParsers Parsers { get; }
    }
}
