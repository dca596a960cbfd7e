/*
 * Connects the application to cloud services for configuration, policies and notes, each read and
 * written over HTTP with a bearer token. Each public entry point stores the credentials under a
 * context key and prepares that context's disk cache. It then runs its request through
 * ExecuteWithAccessTokenWithRetryContext, which logs in per username under a lock, keeps the
 * token, starts an AzureEventSystem and retries once after a fresh login. If the remote call still
 * fails, the last cached response is used instead. Event-system notifications are re-raised as
 * ConfigurationChanged and PoliciesChanged, and an event-system exception forces a fresh login for
 * every stored context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Azure.ServiceBus;
using IXRIRIX.Cloud.Azure.DTO;
using IXRIRIX.Cloud.Azure.Misc;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Core;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.Networking;
using UC.Common.Storage;

namespace IXRIRIX.Cloud.Azure
{
	public class AzureCloudProvider : IConfigurationProvider, IProvider, IPolicyProvider, INotesProvider, IDisposable
	{
		/// <summary>
		/// Shared client, created on the first request with a 60 second timeout; Dispose only
		/// disposes it if it was ever created.
		/// </summary>
		private readonly Lazy<HttpClient> _httpClient = new Lazy<HttpClient>(() =>
		{
			HttpClient httpClient = HttpClientFactory.Default.CreateHttpClient();
			httpClient.Timeout = TimeSpan.FromSeconds(60);
			return httpClient;
		});

		public const string ProviderId = "AzureCloudProvider";
		public string Id => ProviderId;
		/// <summary>
		/// Context keys shared by _creds and _caches. ExecuteWithAccessTokenWithRetryContext
		/// indexes _creds by context, so SaveConfig or SaveNotes before the matching Initialize
		/// call throws for the missing key, and that exception is caught and logged there.
		/// </summary>
		private const string ConfigProviderContext = "ConfigProviderContext";
		private const string PolicyProviderContext = "PolicyProviderContext";
		private const string NotesProviderContext = "NotesProviderContext";

		/// <summary>
		/// Key under which each cache stores its single response; the notes key is also the entry
		/// name inside the notes payload.
		/// </summary>
		private const string ConfigCacheKey = "config";
		private const string PolicyCacheKey = "policy";
		private const string NotesCacheKey = "notes";

		/// <summary>
		/// Decoded configuration items, replaced on each InitializeConfig and committed or rolled
		/// back by SaveConfig and DiscardChanges.
		/// </summary>
		private readonly KeyValueItemDictionary _cfg = new KeyValueItemDictionary();
		/// <summary>
		/// Keyed by username, so config, policy and notes calls for the same user wait for each
		/// other instead of logging in concurrently.
		/// </summary>
		private readonly AsyncDuplicateLock _lock = new AsyncDuplicateLock();
		/// <summary>
		/// Access token per username, shared by every context that uses that username.
		/// </summary>
		private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
		private readonly ConcurrentDictionary<string, AzureEventSystem> _eventSystems = new ConcurrentDictionary<string, AzureEventSystem>();
		/// <summary>
		/// Context key to the credentials and partner id last given for that context.
		/// </summary>
		private readonly ConcurrentDictionary<string, Tuple<LoginCredentials, string>> _creds;
		private readonly Dictionary<string, Cache> _caches;

		public AzureCloudProvider(IKeyValueStorageFactory storageFactory)
		{
			_creds = new ConcurrentDictionary<string, Tuple<LoginCredentials, string>>();
			// Each context has its own cache file, which is initialized for a user on first use.
			_caches = new Dictionary<string, Cache>
			{
				{ConfigProviderContext, new Cache(storageFactory, "azure_cloud_provider_config.cache", expectedItems: 1000)},
				{PolicyProviderContext, new Cache(storageFactory, "azure_cloud_provider_policy.cache", expectedItems: 1000)},
				{NotesProviderContext, new Cache(storageFactory, "azure_cloud_provider_notes.cache", expectedItems: 1000)}
			};
		}

		public KeyValueItem GetOrAddItem(string key, string defaultValue = null)
		{
			return _cfg.GetOrAddItem(key, defaultValue);
		}

		public static string NotificationRegisterUrl => Branding.Current.GetString("CloudServicesNotificationUrlString");

		public static string LoginUrl => Branding.Current.GetString("CloudServicesLoginUrlString");

		public static string PolicyUrl => Branding.Current.GetString("CloudServicesPolicyUrlString");

		public static string ConfigUrl => Branding.Current.GetString("CloudServicesConfigurationUrlString");

		public static string NotesUrl => Branding.Current.GetString("CloudServicesNotesUrlString");

		public string Notes { get; set; }

		/// <summary>
		/// Case-insensitive lookup; GetPolicies drops any policy whose id is not listed here.
		/// </summary>
		private static readonly Dictionary<string, ControlledFeature> PolicyToControlledFeatureMap = new Dictionary<string, ControlledFeature>(StringComparer.OrdinalIgnoreCase)
		{
			//cloud config
			{ "Configuration" , ControlledFeature.Configuration},
			{ "CRM" , ControlledFeature.CRM },
			{ "CRMPlus" , ControlledFeature.CRMPlus },
			{ "Login" , ControlledFeature.Login },
		   //policy
			{ "API" , ControlledFeature.API },
			{ "Bluetooth" , ControlledFeature.Bluetooth },
			{ "Busylight" , ControlledFeature.Busylight },
			{ "CustomEvents" , ControlledFeature.CustomEvents },
			{ "ScreenRead" , ControlledFeature.ScreenRead },
			{ "AddressBook" , ControlledFeature.AddressBook },
			{ "CallHistory" , ControlledFeature.CallHistory },
			{ "Features" , ControlledFeature.Features },
			{ "Password" , ControlledFeature.Password },
			{ "Presence" , ControlledFeature.Presence },
			{ "Toolbar" , ControlledFeature.Toolbar },
			{ "Acd" , ControlledFeature.Acd },
			{ "AcdAgentState" , ControlledFeature.AcdAgentState },
			{ "AcdCallOutcome" , ControlledFeature.AcdCallOutcome },
			{ "AcdOutgoingNumber" , ControlledFeature.AcdOutgoingNumber },
			{ "Conference" , ControlledFeature.Conference },
			{ "OthersCalls" , ControlledFeature.OthersCalls },
			{ "Photos" , ControlledFeature.Photos },
			{ "OwnPhoto" , ControlledFeature.OwnPhoto },
			{ "CloudContacts" , ControlledFeature.CloudContacts },
			{ "CCPrivateRead" , ControlledFeature.CCPrivateRead },
			{ "CCPrivateWrite" , ControlledFeature.CCPrivateWrite },
			{ "CCSharedRead" , ControlledFeature.CCSharedRead },
			{ "CCSharedWrite" , ControlledFeature.CCSharedWrite },
			{ "CRMNewContact" , ControlledFeature.CRMNewContact },
			{ "CRMActivity" , ControlledFeature.CRMActivity}
		};

		/// <summary>
		/// The cache is initialized only once, with the username of the first caller; later callers
		/// get the already-initialized cache even if their username differs.
		/// </summary>
		private async Task<Cache> InitializeCache(LoginCredentials creds, string context)
		{
			var cache = _caches[context];
			if (cache.HasInitialized)
			{
				return cache;
			}
			await cache.Initialize(creds.Username);
			return cache;
		}

		public async Task InitializeNotes(LoginCredentials creds, string partnerId)
		{
			try
			{
				Logger.Trace($"{nameof(creds)}: {creds}", nameof(InitializeNotes));
				_creds[NotesProviderContext] = new Tuple<LoginCredentials, string>(creds, partnerId);
				var cache = await InitializeCache(creds, NotesProviderContext);
				Dictionary<string, string> answer;
				try
				{
					// The cache is written only inside the callback, that is, only after a GET
					// that did not throw.
					answer = await ExecuteWithAccessTokenWithRetryContext(NotesProviderContext, async accessToken =>
					{
						var answerInternal = await _httpClient.Value.GetForResultAs<ConfigResponseDto>(NotesUrl, new Dictionary<string, string> {{"Authorization", $"Bearer {accessToken}"}});
						//we DO want to cache null results, in case that the first read didn't return any results
						cache.Update(NotesCacheKey, answerInternal.Record);
						return answerInternal.Record;
					});
				}
				catch (Exception e)
				{
					Logger.Exception(e, nameof(InitializeNotes));
					// Fallback to the last stored record; when nothing was cached, answer ends up
					// null and Notes becomes null.
					cache.TryGetValue(NotesCacheKey, out object cachedNotes, false);
					answer = (Dictionary<string, string>)cachedNotes;
				}
				// The notes text is the "notes" entry of the record dictionary.
				Notes = answer?.GetValueOrDefault(NotesCacheKey, null);

			}
			catch (Exception e)
			{
				Logger.Exception(e, nameof(InitializeNotes));
			}
		}

		public async Task InitializeConfig(LoginCredentials creds, string partnerId)
		{
			try
			{
				Logger.Trace($"{nameof(creds)}: {creds}", nameof(InitializeConfig));
				_creds[ConfigProviderContext] = new Tuple<LoginCredentials, string>(creds, partnerId);
				// Returns after storing the credentials but before touching _cfg, so existing
				// items stay and a later SaveConfig can still find its context.
				if (UcEnvironment.NoCloudConfig)
				{
					Logger.Info("NO CLOUD CONFIG OPTION!");
					return;
				}
				var cache = await InitializeCache(creds, ConfigProviderContext);
				Dictionary<string, string> answer;
				try
				{
					answer = await ExecuteWithAccessTokenWithRetryContext(ConfigProviderContext, async accessToken =>
					{
						var answerInternal = await _httpClient.Value.GetForResultAs<ConfigResponseDto>(ConfigUrl, new Dictionary<string, string>{{"Authorization",$"Bearer {accessToken}"}});
						//we DO want to cache null results, in case that the first read didn't return any results
						cache.Update(ConfigCacheKey, answerInternal.Record);
						return answerInternal.Record;
					});
				}
				catch (Exception e)
				{
					Logger.Exception(e, nameof(InitializeConfig));
					cache.TryGetValue(ConfigCacheKey, out object cachedConfig, false);
					answer = (Dictionary<string, string>) cachedConfig;
				}
				// Keys starting with "_" are skipped, and every other value is Base64-decoded; for
				// example {"_meta": x, "Theme": Base64 of "dark"} yields one item, Theme = "dark".
				var items = answer?.Where(w => !w.Key.StartsWith("_")).ToDictionary(d => d.Key, d => new KeyValueItem(d.Key, d.Value.FromBase64String()));
				// Cleared even when answer is null, so configuration is empty when neither the
				// server nor the cache had data.
				_cfg.Clear();
				if (items != null)
				{
					_cfg.AddRange(items);
				}
			}
			catch (Exception e)
			{
				Logger.Exception(e, nameof(InitializeConfig));
			}
		}

		public IEnumerable<KeyValueItem> Items => _cfg.Values;

		/// <summary>
		/// Sends the current Notes, and in finally writes the same payload to the cache whether or
		/// not the POST succeeded, so the local cache holds the latest text offline.
		/// </summary>
		public async Task SaveNotes()
		{
			var dict = new Dictionary<string, string>
			{
				{NotesCacheKey, Notes}
			};
			try
			{
				await ExecuteWithAccessTokenWithRetryContext(NotesProviderContext, async accessToken =>
				{
					Logger.Debug(await _httpClient.Value.PostJsonForResultAsString(NotesUrl, dict, new Dictionary<string, string> { { "Authorization", $"Bearer {accessToken}" } }));
					return true;
				});
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, nameof(SaveNotes));
			}
			finally
			{
				_caches[NotesProviderContext].Update(NotesCacheKey, dict);
			}
		}

		public async Task SaveConfig()
		{
			Logger.Trace("");
			// Re-encodes each value to Base64, mirroring the decoding in InitializeConfig.
			var dict = _cfg.ToDictionary(d=> d.Value.Key, d=> d.Value.Value.ToBase64());
			try
			{
				await ExecuteWithAccessTokenWithRetryContext(ConfigProviderContext, async accessToken =>
				{
					Logger.Debug(await _httpClient.Value.PostJsonForResultAsString(ConfigUrl, dict, new Dictionary<string, string> { { "Authorization", $"Bearer {accessToken}" } }));
					return true;
				});
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, nameof(SaveConfig));
			}
			finally
			{
				_caches[ConfigProviderContext].Update(ConfigCacheKey, dict);
			}
			// Runs even when the POST failed, since that exception is caught above; local changes
			// are committed either way.
			_cfg.CommitChanges();
		}

		public Task DiscardChanges()
		{
			_cfg.DiscardChanges();
			return Task.CompletedTask;
		}

		public event EventHandler ConfigurationChanged;

		/// <summary>
		/// Needs a token for username in _tokens before it is called. The new system replaces and
		/// disposes any earlier one for the same user, and if Initialize throws, the new system is
		/// disposed and the exception reaches the caller's retry logic.
		/// </summary>
		private async Task InitializeEventSystem(string username)
		{
			var system = new AzureEventSystem(_tokens[username], _httpClient.Value);
			system.ConfigurationUpdated += OnConfigurationUpdated;
			system.PoliciesUpdated += OnPoliciesUpdated;
			system.Exception += EventSystemOnException;
			
			try
			{
				await system.Initialize();
				_eventSystems.AddOrUpdate(username, key => system, (key, oldSystem) =>
				{
					oldSystem.Exception -= EventSystemOnException;
					oldSystem.Dispose();
					return system;
				});
			}
			catch
			{
				system.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Forces a fresh login for each stored context with a callback that does nothing, which
		/// also rebuilds the event system; the work is started without awaiting it.
		/// </summary>
		private void EventSystemOnException(object sender, ExceptionReceivedEventArgs e)
		{
			var keys = _creds.Keys.ToArray();
			var tasks = Task.WhenAll(keys.Select(context => ExecuteWithAccessTokenWithRetryContext(context, accessToken => Task.FromResult(true), force: true)));
			Task.Run(() => tasks);
		}

		private void OnPoliciesUpdated(object sender, EventArgs e)
		{
			PoliciesChanged?.Invoke(this, e);
		}

		private void OnConfigurationUpdated(object sender, EventArgs e)
		{
			ConfigurationChanged?.Invoke(this, e);
		}

		/// <summary>
		/// The existing access token from the credentials is sent as well when present.
		/// </summary>
		private Task<LoginResponseDto> Login(LoginCredentials creds, string partnerId)
		{
			return _httpClient.Value.PostJsonForResultAs<LoginResponseDto>(LoginUrl, new LoginRequestDto
			{
				Username = creds.Username,
				Partner = partnerId,
				Password = creds.Password,
				Token = creds.AccessToken?.Value.ToString()
			});
		}

		/// <summary>
		/// Gets a token for the context's user, logging in and starting the event system if none is
		/// stored or force is set. It runs the callback, and on any failure logs in again, rebuilds
		/// the event system and calls the callback once more. A second failure propagates to the
		/// caller, which then uses its cache. Example: config for user A logs in; a later policy
		/// call for A reuses that token.
		/// </summary>
		private async Task<T> ExecuteWithAccessTokenWithRetryContext<T>(string context, Func<string, Task<T>> callback, bool force = false)
		{
			Logger.Trace($"context: {context}");
			_creds.ThrowIfNull("creds!");
			var creds = _creds[context];
			var username = creds.Item1.Username;
			var partnerId = creds.Item2;
			// The per-user lock is held across login, event-system setup and the callback itself.
			using (await _lock.LockAsync(username))
			{
				// ReSharper disable once AssignNullToNotNullAttribute
				var accessToken = _tokens.GetValueOrDefault(username);
				if ((accessToken == null) || force)
				{
					Logger.Debug($"No access token for {username} (context: {context}) - trying to get one");
					accessToken = (await Login(creds.Item1, partnerId)).AccessToken;
					_tokens[username] = accessToken;
					Logger.Debug($"Access token for {username}  (context: {context}) received");
					Logger.Debug($"Initializing event system for {username}");
					await InitializeEventSystem(username);
				}

				try
				{
					// A failure here, expired token or not, triggers one re-login and retry below.
					return await callback(accessToken);
				}
				catch
				{
					Logger.Debug($"Retrying getting access token for {username} (context: {context})");
					accessToken = (await Login(creds.Item1, partnerId)).AccessToken;
					_tokens[username] = accessToken;
					Logger.Debug($"New Access token for context for {username} (context: {context}) received");
					Logger.Debug($"Initializing event system for {username}");
					await InitializeEventSystem(username);
					return await callback(accessToken);
				}
			}
		}

		/// <summary>
		/// Returns null when cloud config is disabled or an unexpected error escapes, and an empty
		/// array when neither server nor cache gave a response.
		/// </summary>
		public async Task<Policy[]> GetPolicies(LoginCredentials creds, string partnerId)
		{
			try
			{
				Logger.Trace($"{nameof(creds)}: {creds}",nameof(GetPolicies));
				_creds[PolicyProviderContext] = new Tuple<LoginCredentials, string>(creds, partnerId);
				if (UcEnvironment.NoCloudConfig)
				{
					Logger.Info("NO CLOUD CONFIG OPTION!");
					return null;
				}
				var cache = await InitializeCache(creds, PolicyProviderContext);
				PolicyResponseDto answer;
				try
				{
					answer = await ExecuteWithAccessTokenWithRetryContext(PolicyProviderContext, async accessToken =>
					{
						var policyResponse = await _httpClient.Value.GetForResultAs<PolicyResponseDto>(PolicyUrl, new Dictionary<string, string> {{"Authorization", $"Bearer {accessToken}"}});
						//we DO want to cache null results, in case that the first read didn't return any results
						cache.Update(PolicyCacheKey, policyResponse);
						return policyResponse;
					});
				}
				catch (Exception e)
				{
					Logger.Exception(e, nameof(GetPolicies));
					cache.TryGetValue(PolicyCacheKey, out object cachedPolicy, false);
					answer = (PolicyResponseDto)cachedPolicy;
				}
				if (answer == null)
				{
					return new Policy[0];
				}
				// Only ids found in the map become Policy objects; for example Bluetooth=true and
				// an unlisted id yield a single Policy for Bluetooth.
				return answer.Policy.ToEnumerableWithNullCheck().Select(policy =>
				{
					if (PolicyToControlledFeatureMap.TryGetValue(policy.Id, out ControlledFeature controlledFeature))
					{
						return new Policy
						{
							Id = policy.Id,
							PolicyFeature = controlledFeature,
							Name = policy.Name,
							IsActive = policy.Value
						};
					}
					return null;
				}).Where(w => w != null).ToArray();
			}
			catch (Exception e)
			{
				Logger.Exception(e, nameof(GetPolicies));
				return null;
			}
		}

		public event EventHandler PoliciesChanged;

		/// <summary>
		/// Disposes caches, detaches and disposes every event system, then the HTTP client if
		/// created.
		/// </summary>
		public void Dispose()
		{
			foreach (var keyValuePair in _caches)
			{
				keyValuePair.Value.Dispose();
			}
			_caches.Clear();
			foreach (var eventSystem in _eventSystems.Values)
			{
				eventSystem.ConfigurationUpdated -= OnConfigurationUpdated;
				eventSystem.PoliciesUpdated -= OnPoliciesUpdated;
				eventSystem.Exception -= EventSystemOnException;
				eventSystem.Dispose();
			}
			_eventSystems.Clear();
			if (_httpClient.IsValueCreated)
			{
				_httpClient.Value.Dispose();
			}
		}
	}
}
