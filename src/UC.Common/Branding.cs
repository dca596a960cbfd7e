using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UC.Common.Extensions;

namespace UC.Common.Branding
{
    /// <summary>
    /// The brand's strings, such as the cloud URLs, read from branding.json beside the assembly.
    /// </summary>
    public class Branding
    {
        public static Branding Current { get; } = new Branding();

        private readonly Dictionary<string, string> _strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Branding).Assembly.Location), "branding.json")));

        public string GetString(string name) => _strings.GetValueOrDefault(name);
    }
}
