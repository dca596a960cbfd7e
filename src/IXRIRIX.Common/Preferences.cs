using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UC.Common.Extensions;

namespace IXRIRIX.Common.Preferences
{
    public enum PreferencesKey
    {
        AzureStorageConnectionString
    }

    /// <summary>
    /// The host's preferences, read from preferences.json beside the assembly.
    /// </summary>
    public class Preferences
    {
        public static Preferences Default { get; } = new Preferences();

        /// <summary>
        /// Read once, when Default is first used; a missing file or bad JSON makes the type
        /// initializer throw.
        /// </summary>
        private readonly Dictionary<string, string> _values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Preferences).Assembly.Location), "preferences.json")));

        /// <summary>
        /// A key missing from the file gives null.
        /// </summary>
        public string GetString(PreferencesKey key) => _values.GetValueOrDefault(key.ToString());
    }
}
