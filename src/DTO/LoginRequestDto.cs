/*
 * Login request body with lowercase JSON names: credentials, a token and a partner value.
 */
using Newtonsoft.Json;

namespace IXRIRIX.Cloud.Azure.DTO
{
    public class LoginRequestDto
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }
        
        [JsonProperty("partner")]
        public string Partner { get; set; }
    }
}
