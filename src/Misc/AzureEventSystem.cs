/*
 * Registers this client for notifications over HTTP with a bearer token, then listens on the
 * Service Bus subscription named in the reply and turns message bodies into events. Initialize
 * must run before any event can fire: it posts the registration, builds a SubscriptionClient from
 * the returned details and hooks MessageHandler. Dispose starts closing that client and disposes
 * the HttpClient only if this instance created it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.ServiceBus;
using Microsoft.Azure.ServiceBus.InteropExtensions;
using Microsoft.Azure.ServiceBus.Primitives;
using IXRIRIX.Cloud.Azure.DTO;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Networking;

namespace IXRIRIX.Cloud.Azure.Misc
{
    public class AzureEventSystem : IDisposable
    {
        /// <summary>
        /// This is true only when the HttpClient was created here, so a client supplied by the
        /// caller is left for its owner to dispose.
        /// </summary>
        private readonly bool _disposeHttpClient;
        private readonly HttpClient _httpClient;
        private SubscriptionClient _subscriptionClient;

        public string Token { get; }

        /// <summary>
        /// Each instance gets a fresh hyphenated GUID. Initialize is where it is sent, so any
        /// change must come before that call.
        /// </summary>
        public string RegistrationId { get; set; } = Guid.NewGuid().ToString("D");

        public AzureEventSystem(string token, HttpClient httpClient = null)
        {
            if (httpClient == null)
            {
                _httpClient = HttpClientFactory.Default.CreateHttpClient();
                _disposeHttpClient = true;
            }
            else
            {
                _httpClient = httpClient;
            }

            Token = token;
        }

        public async Task Initialize()
        {
            // The token goes in an Authorization header as a bearer credential, and the body
            // carries RegistrationId with the default platform.
            var regResp = await _httpClient.PostJsonForResultAs<NotificationResponseDto>(AzureCloudProvider.NotificationRegisterUrl,
                                                                                         new NotificationRequestDto() {RegistrationId = RegistrationId},
                                                                                         new Dictionary<string, string>() {{"Authorization", "Bearer " + Token}});

            var dto = regResp.Registration;

            var tokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(dto.SasToken);

            _subscriptionClient = new SubscriptionClient(dto.ConnectionUrl, dto.TopicName, dto.SubscriptionName, tokenProvider);

            // Errors while receiving or handling are logged and then raised through Exception.
            // AutoComplete completes each message once MessageHandler returns without throwing.
            // Message locks are renewed for up to one minute.
            _subscriptionClient.RegisterMessageHandler(MessageHandler,
                                                       new MessageHandlerOptions(args =>
                                                       {
                                                           Logger.Exception(args.Exception);

                                                           Exception?.Invoke(this, args);

                                                           return Task.CompletedTask;
                                                       })
                                                       {
                                                           AutoComplete = true,
                                                           MaxAutoRenewDuration = TimeSpan.FromMinutes(1),
                                                       }
                                                      );
        }

        private Task MessageHandler(Message msg, CancellationToken cancellationToken)
        {
            var body = msg.GetBody<string>();
            // Matching ignores case, so "PolicyChanged" also raises PoliciesUpdated. Any other
            // body is only logged.
            switch (body.ToLower())
            {
                case "configurationchanged":
                    ConfigurationUpdated.Raise(this);
                    break;
                case "policychanged":
                    PoliciesUpdated.Raise(this);
                    break;
                default:
                    Logger.Info(body);
                    break;
            }

            return Task.CompletedTask;
        }

        public event EventHandler ConfigurationUpdated;
        public event EventHandler PoliciesUpdated;
        public event EventHandler<ExceptionReceivedEventArgs> Exception;

        public void Dispose()
        {
            // The close is started on the thread pool and not awaited, so Dispose returns before
            // the subscription is closed. Before Initialize the client is null, and a completed
            // task is used instead.
            Task.Run(() => _subscriptionClient?.CloseAsync() ?? Task.CompletedTask);

            if (_disposeHttpClient)
            {
                _httpClient?.Dispose();
            }
        }
    }
}
