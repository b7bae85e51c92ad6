// Stand-in for the Vintage Story API (Vintagestory.API.Common): the argument parsers of chat commands, written from the mod's callers.
using System.Globalization;

namespace Vintagestory.API.Common
{
    public class CommandArgumentParsers
    {
        public ICommandArgumentParser Int(string argName) => new ValueParser<int>(argName, true, 0, TryInt);
        public ICommandArgumentParser OptionalFloat(string argName, float defaultValue = 0) => new ValueParser<float>(argName, false, defaultValue, TryFloat);
        public ICommandArgumentParser Word(string argName) => new ValueParser<string>(argName, true, null, TryWord);

        private static bool TryInt(string word, out int value) => int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        private static bool TryFloat(string word, out float value) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        private static bool TryWord(string word, out string value) { value = word; return word != null; }

        private delegate bool TryParse<T>(string word, out T value);

        private sealed class ValueParser<T> : ICommandArgumentParser
        {
            private readonly TryParse<T> parse;
            private readonly T defaultValue;
            private T value;

            public ValueParser(string argName, bool mandatory, T defaultValue, TryParse<T> parse)
            {
                ArgumentName = argName;
                IsMandatoryArg = mandatory;
                this.defaultValue = defaultValue;
                this.parse = parse;
            }

            public string ArgumentName { get; }
            public bool IsMandatoryArg { get; }
            public bool IsMissing { get; set; }
            public object GetValue() => value;

            public EnumParseResult TryProcess(TextCommandCallingArgs args)
            {
                string word = args.RawArgs.PopWord();
                IsMissing = word == null;
                if (IsMissing)
                {
                    value = defaultValue;
                    return IsMandatoryArg ? EnumParseResult.Bad : EnumParseResult.Good;
                }
                return parse(word, out value) ? EnumParseResult.Good : EnumParseResult.Bad;
            }
        }
    }
}
