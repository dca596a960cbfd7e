using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXRIRIX.Cloud.Azure.DTO
{
    /// <summary>
    /// The answer of both the configuration and the notes URL: the record last stored for the user.
    /// </summary>
    public class ConfigResponseDto
    {
        [JsonProperty("record")]
        public Dictionary<string, string> Record { get; set; }
    }
}
