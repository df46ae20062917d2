using System.Collections.Generic;

namespace velmenix.licensing
{
    /// <summary>Texts shown by the licensing pages, by key; an unknown key is shown as it is.</summary>
    public class UIStrings
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            { "MBT05", "Select a license file" }
        };

        public string get(string key)
        {
            return _strings.TryGetValue(key, out var text) ? text : key;
        }
    }
}
