/*
 * Registration request body; Platform stays "pc-desktop" unless set.
 */
using Newtonsoft.Json;

namespace IXRIRIX.Cloud.Azure.DTO
{
    public class NotificationRequestDto
    {
        [JsonProperty("registration_id")]
        public string RegistrationId { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; } = "pc-desktop";
    }
}
