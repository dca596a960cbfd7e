using Newtonsoft.Json;

namespace IXRIRIX.Cloud.Azure.DTO
{
    /// <summary>
    /// Only the token is read from the sign-in answer; other JSON fields are ignored.
    /// </summary>
    public class LoginResponseDto
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
