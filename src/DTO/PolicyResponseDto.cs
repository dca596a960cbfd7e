using Newtonsoft.Json;

namespace IXRIRIX.Cloud.Azure.DTO
{
    public class PolicyResponseDto
    {
        [JsonProperty("policy")]
        public PolicyDto[] Policy { get; set; }

        /// <summary>
        /// One entry of the policy array; Id is matched against the ControlledFeature names,
        /// ignoring case.
        /// </summary>
        public class PolicyDto
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("value")]
            public bool Value { get; set; }
        }
    }
}
