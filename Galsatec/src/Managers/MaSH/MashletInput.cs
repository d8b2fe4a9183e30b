using Galsatec.Utils;
using System;
using System.Collections.Generic;

namespace Galsatec.Managers.MaSH
{
    /// <summary>
    /// One value a script asks for before it runs: {"name", "type": "string|number|boolean",
    /// "value"}; the value is the default, or the user's answer.
    /// </summary>
    public class MashletInput
    {
        public string Name { get; private set; }
        public MashletInputType Type { get; private set; }
        public string Value { get; private set; }

        public MashletInput(string name, MashletInputType type, string value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public static MashletInput InputForDictionary(Dictionary<string, object> dict)
        {
            var type = Enum.TryParse(DictUtils.GetString(dict, "type"), true, out MashletInputType parsed) ? parsed : MashletInputType.Unknown;
            return new MashletInput(DictUtils.GetString(dict, "name"), type, DictUtils.GetString(dict, "value"));
        }
    }
}
