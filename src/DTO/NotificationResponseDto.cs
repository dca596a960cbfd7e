/*
 * Reply to notification registration: a type and title, plus a nested Registration with the
 * connection URL, topic, subscription name and shared access signature token for a Service Bus
 * subscription.
 */
using Newtonsoft.Json;

namespace IXRIRIX.Cloud.Azure.DTO
{
    public class NotificationResponseDto
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("registration")]
        public RegistrationDto Registration { get; set; }

        public class RegistrationDto
        {
            [JsonProperty("connection_url")]
            public string ConnectionUrl { get; set; }

            [JsonProperty("topic_name")]
            public string TopicName { get; set; }

            [JsonProperty("subscription_name")]
            public string SubscriptionName { get; set; }

            /// <summary>
            /// AzureEventSystem.Initialize passes this unchanged to the shared access signature
            /// token provider.
            /// </summary>
            [JsonProperty("sas_token")]
            public string SasToken { get; set; }

            [JsonProperty("token_ttl")]
            public long TokenTtl { get; set; }
        }
    }
}
