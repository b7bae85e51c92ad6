// Stand-in for the Vintage Story game's chat command registry: commands with their argument parsers, run from a player's chat line.
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public class HostChatCommands : IChatCommandApi
    {
        private readonly Dictionary<string, HostChatCommand> commands = new();

        public CommandArgumentParsers Parsers { get; } = new CommandArgumentParsers();

        public IChatCommand Create(string commandName)
        {
            var command = new HostChatCommand();
            commands[commandName] = command;
            return command;
        }

        public TextCommandResult Execute(string commandName, TextCommandCallingArgs args)
        {
            if (!commands.TryGetValue(commandName, out HostChatCommand command))
            {
                return new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = "No such command: /" + commandName };
            }
            return command.Execute(args);
        }

        /// <summary>Runs a chat line such as "/amgasfill game:hydrogen 50" as the given player.</summary>
        public TextCommandResult ExecuteLine(string line, IPlayer player)
        {
            string text = line.TrimStart('/').Trim();
            int space = text.IndexOf(' ');
            string name = space < 0 ? text : text.Substring(0, space);
            var args = new TextCommandCallingArgs
            {
                Caller = new Caller { Player = player },
                RawArgs = new CmdArgs(space < 0 ? "" : text.Substring(space + 1))
            };
            return Execute(name, args);
        }
    }

    public class HostChatCommand : IChatCommand
    {
        private ICommandArgumentParser[] parsers = System.Array.Empty<ICommandArgumentParser>();
        private Func<TextCommandCallingArgs, TextCommandResult> handler;

        /// <summary>
        /// The description and the privilege are ignored here, so any caller may run the command,
        /// whereas the game refuses a caller who lacks the privilege.
        /// </summary>
        public IChatCommand WithDescription(string description) => this;
        public IChatCommand RequiresPrivilege(string privilege) => this;
        public IChatCommand WithArgs(params ICommandArgumentParser[] args) { parsers = args; return this; }
        public IChatCommand HandleWith(Func<TextCommandCallingArgs, TextCommandResult> handler) { this.handler = handler; return this; }

        /// <summary>Parses the arguments in order, then runs the handler.</summary>
        public TextCommandResult Execute(TextCommandCallingArgs args)
        {
            args.Parsers = parsers.ToList();
            var values = new List<object>();
            foreach (ICommandArgumentParser parser in parsers)
            {
                if (parser.TryProcess(args) == EnumParseResult.Bad)
                {
                    return new TextCommandResult { Status = EnumCommandStatus.UnknownOrInvalidArgs, StatusMessage = $"Invalid or missing argument '{parser.ArgumentName}'" };
                }
                values.Add(parser.GetValue());
            }
            args.Values = values.ToArray();
            return handler?.Invoke(args) ?? TextCommandResult.Error("Command has no handler");
        }
    }
}
