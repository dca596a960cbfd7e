using IXRIRIX.Cloud.Azure;
using IXRIRIX.Cloud.Azure.DTO;
using IXRIRIX.Common.Preferences;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using UC.Common;
using UC.Common.Core;
using UC.Common.Networking;
using UC.Common.Storage;
using Xunit;

// UcEnvironment.NoCloudConfig is one switch for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXRIRIX.Cloud.Azure.Tests
{
    /// <summary>
    /// The provider, its notices and the upload service, used as the host uses them, against the stand-ins of stubs/run.sh.
    /// </summary>
    public class AzureCloudTests : IDisposable
    {
        /// <summary>
        /// One client shared by all tests, since HttpClient is meant to be reused.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Upper bound for waiting on notices, which arrive asynchronously.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own cache folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A new user per test keeps configuration, notes and policies on the server apart between
        /// tests.
        /// </summary>
        private readonly LoginCredentials _creds = new LoginCredentials { Username = Guid.NewGuid().ToString("N"), Password = "secret" };
        private readonly List<AzureCloudProvider> _providers = new List<AzureCloudProvider>();

        /// <summary>
        /// Providers given the same folder share stored answers; another folder starts from an
        /// empty one.
        /// </summary>
        private AzureCloudProvider NewProvider(string folder = null)
        {
            var provider = new AzureCloudProvider(new FileKeyValueStorageFactory(folder ?? _folder));
            // Kept so that Dispose can dispose every provider and end its notices.
            _providers.Add(provider);
            return provider;
        }

        /// <summary>
        /// Signing in here replaces the token a provider already holds for the same user.
        /// </summary>
        private async Task<string> SignIn()
        {
            var login = new LoginRequestDto { Username = _creds.Username, Password = _creds.Password };
            return (await Http.PostJsonForResultAs<LoginResponseDto>(AzureCloudProvider.LoginUrl, login)).AccessToken;
        }

        private static Dictionary<string, string> Bearer(string token) => new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };

        /// <summary>
        /// A configuration request shows whether the token is still accepted.
        /// </summary>
        private static async Task<bool> IsAccepted(string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, AzureCloudProvider.ConfigUrl);
            request.Headers.Add("Authorization", $"Bearer {token}");
            return (await Http.SendAsync(request)).IsSuccessStatusCode;
        }

        private Task PostPolicies(params object[] policy) => Http.PostJsonForResultAsString(AzureCloudProvider.PolicyUrl, new { username = _creds.Username, policy });

        private Task Notify(object notice) => Http.PostJsonForResultAsString(AzureCloudProvider.NotificationRegisterUrl, notice);

        private static string Items(AzureCloudProvider provider) => string.Join(",", provider.Items.Select(item => $"{item.Key}={item.Value}"));

        public void Dispose()
        {
            // The switch is process-wide, and the next test expects it off.
            UcEnvironment.NoCloudConfig = false;
            _providers.ForEach(provider => provider.Dispose());
            // The pattern also matches the "-another" folders derived from _folder.
            foreach (var folder in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(_folder) + "*"))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task SignInLoadsTheConfigurationDecodedAndSkipsUnderscoreKeys()
        {
            var token = await SignIn();
            // Values are posted Base64-encoded; the key starting with an underscore must not
            // appear in Items.
            await Http.PostJsonForResultAsString(AzureCloudProvider.ConfigUrl, new { colour = "Ymx1ZQ==", _internal = "eA==" }, Bearer(token));

            var provider = NewProvider();
            await provider.InitializeConfig(_creds, "partner");

            Assert.Equal("colour=blue", Items(provider));
        }

        [Fact]
        public async Task SaveConfigPostsBase64ThatANewProviderReadsBackAndDiscardPutsBackTheSavedValue()
        {
            var provider = NewProvider();
            await provider.InitializeConfig(_creds, "partner");
            provider.GetOrAddItem("colour").Value = "green";
            // Saving commits green, so the later discard returns to green.
            await provider.SaveConfig();
            provider.GetOrAddItem("colour").Value = "red";
            await provider.DiscardChanges();

            Assert.Equal("colour=green", Items(provider));
            var stored = await Http.GetForResultAs<ConfigResponseDto>(AzureCloudProvider.ConfigUrl, Bearer(await SignIn()));
            // The stored record holds the Base64 form of the saved value.
            Assert.Equal("Z3JlZW4=", stored.Record["colour"]);
            // A separate folder, so the value can only come from the cloud.
            var another = NewProvider(_folder + "-another");
            await another.InitializeConfig(_creds, "partner");
            Assert.Equal("colour=green", Items(another));
        }

        [Fact]
        public async Task GetPoliciesMatchesIdsIgnoringCaseAndDropsUnknownOnes()
        {
            // The first id differs in case and the second is unknown; the result keeps the order
            // of the matching entries.
            await PostPolicies(new { id = "crm", name = "Contacts", value = true }, new { id = "Unknown", name = "x", value = true },
                               new { id = "Presence", name = "Presence", value = false });

            var policies = await NewProvider().GetPolicies(_creds, "partner");

            Assert.Equal(new[] { "CRM Contacts True", "Presence Presence False" }, policies.Select(p => $"{p.PolicyFeature} {p.Name} {p.IsActive}"));
        }

        [Fact]
        public async Task NoCloudConfigGivesNullPoliciesWithoutSigningIn()
        {
            // Signed in before the switch, so there is a token to check afterwards.
            var token = await SignIn();
            UcEnvironment.NoCloudConfig = true;

            Assert.Null(await NewProvider().GetPolicies(_creds, "partner"));
            // The provider did not sign in, or the token held here would have been replaced.
            Assert.True(await IsAccepted(token));
        }

        [Fact]
        public async Task SavedNotesAreLoadedByANewProvider()
        {
            var provider = NewProvider();
            await provider.InitializeNotes(_creds, "partner");
            provider.Notes = "call back";
            await provider.SaveNotes();

            // A separate folder, so the notes can only come from the cloud.
            var another = NewProvider(_folder + "-another");
            await another.InitializeNotes(_creds, "partner");

            Assert.Equal("call back", another.Notes);
        }

        [Fact]
        public async Task WhenTheCloudRefusesANewProviderGetsTheLastAnswersFromTheSameStorage()
        {
            var token = await SignIn();
            await Http.PostJsonForResultAsString(AzureCloudProvider.ConfigUrl, new { colour = "Ymx1ZQ==" }, Bearer(token));
            await Http.PostJsonForResultAsString(AzureCloudProvider.NotesUrl, new { notes = "call back" }, Bearer(token));
            await PostPolicies(new { id = "CRM", name = "Contacts", value = true });
            // This provider leaves all three answers in the storage under _folder.
            var first = NewProvider();
            await first.InitializeConfig(_creds, "partner");
            await first.GetPolicies(_creds, "partner");
            await first.InitializeNotes(_creds, "partner");
            first.Dispose();

            var refused = new LoginCredentials { Username = _creds.Username, Password = "" };
            // Same folder as first, so the answers can come only from what it stored.
            var provider = NewProvider();
            await provider.InitializeConfig(refused, "partner");
            await provider.InitializeNotes(refused, "partner");
            var policies = await provider.GetPolicies(refused, "partner");

            Assert.Equal("colour=blue", Items(provider));
            Assert.Equal("call back", provider.Notes);
            Assert.Equal(ControlledFeature.CRM, Assert.Single(policies).PolicyFeature);
        }

        [Fact]
        public async Task ATokenTheCloudNoLongerAcceptsLeadsToANewSignInAndARetry()
        {
            var provider = NewProvider();
            await provider.InitializeConfig(_creds, "partner");
            // A newer sign-in of the same user replaces the token the provider holds.
            await Http.PostJsonForResultAsString(AzureCloudProvider.ConfigUrl, new { colour = "Ymx1ZQ==" }, Bearer(await SignIn()));

            // The old token is rejected, so this passes only if the provider signs in again and
            // retries.
            await provider.InitializeConfig(_creds, "partner");

            Assert.Equal("colour=blue", Items(provider));
        }

        [Fact]
        public async Task NoticesRaiseTheirEventsIgnoringCaseAndOtherTextRaisesNone()
        {
            var provider = NewProvider();
            var configurationChanged = 0;
            // The policy notice arrives later, so the test awaits it instead of checking at once.
            var policiesChanged = new TaskCompletionSource<bool>();
            provider.ConfigurationChanged += (sender, e) => configurationChanged++;
            provider.PoliciesChanged += (sender, e) => policiesChanged.TrySetResult(true);
            await provider.InitializeConfig(_creds, "partner");

            // Text that names no known notice must raise no event.
            await Notify(new { username = _creds.Username, message = "hello" });
            await Notify(new { username = _creds.Username, message = "configurationchanged" });
            await PostPolicies(new { id = "CRM", name = "Contacts", value = true });

            // The configuration notice was sent before the policies, so by now it is expected to
            // have arrived.
            await policiesChanged.Task.WaitAsync(Patience);
            // Exactly one: "hello" raised nothing, and the lower-case notice raised one.
            Assert.Equal(1, configurationChanged);
        }

        [Fact]
        public async Task ADisposedProviderRaisesNoMoreNotices()
        {
            var disposed = NewProvider();
            var disposedNotices = 0;
            disposed.ConfigurationChanged += (sender, e) => disposedNotices++;
            await disposed.InitializeConfig(_creds, "partner");
            // A separate folder, so the two providers share nothing but the user.
            var live = NewProvider(_folder + "-another");
            var liveNotice = new TaskCompletionSource<bool>();
            live.ConfigurationChanged += (sender, e) => liveNotice.TrySetResult(true);
            await live.InitializeConfig(_creds, "partner");

            disposed.Dispose();
            await Notify(new { username = _creds.Username, message = "ConfigurationChanged" });

            // The live provider's notice shows the message went out; the extra second gives the
            // disposed one time to react.
            await liveNotice.Task.WaitAsync(Patience);
            await Task.Delay(1000);
            Assert.Equal(0, disposedNotices);
        }

        [Fact]
        public async Task AnErrorOnTheSubscriptionMakesTheProviderSignInAgain()
        {
            var provider = NewProvider();
            await provider.InitializeConfig(_creds, "partner");
            var token = await SignIn();

            // An error on the subscription instead of a message.
            await Notify(new { username = _creds.Username, error = "broken" });

            // The provider's new sign-in replaces the token held here.
            var deadline = DateTime.UtcNow + Patience;
            // Polls until the token held here is rejected, failing once the deadline has passed.
            while (await IsAccepted(token))
            {
                Assert.True(DateTime.UtcNow < deadline, "no new sign-in after the error");
                await Task.Delay(200);
            }
        }

        [Fact]
        public async Task UploadForDirectLinkGivesThePlainUriOfTheUploadedBlob()
        {
            var account = CloudStorageAccount.Parse(Preferences.Default.GetString(PreferencesKey.AzureStorageConnectionString));
            await account.CreateCloudBlobClient().GetContainerReference("uploads").CreateIfNotExistsAsync();
            // A unique blob name, so blobs from earlier runs cannot match.
            var key = $"{Guid.NewGuid():N}.txt";

            var link = await new AzureCloudService().UploadForDirectLink("uploads", key, new MemoryStream("hello"u8.ToArray()));

            // Endpoint, container and key only, with no query string.
            Assert.Equal($"{account.BlobEndpoint.AbsoluteUri.TrimEnd('/')}/uploads/{key}", link);
            // Reading back with the account's credentials confirms the content arrived unchanged.
            Assert.Equal("hello", await new CloudBlockBlob(new Uri(link), account.Credentials).DownloadTextAsync());
        }
    }
}
