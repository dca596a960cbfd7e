// The host's part, and no more: creates the library's classes as a host would and uses each of them once.
// Run it through the stand-ins (README): bash stubs/run.sh dotnet run --project example -- USERNAME PASSWORD FILE
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IXRIRIX.Cloud.Azure;
using IXRIRIX.Common.Preferences;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using UC.Common.Core;
using UC.Common.Storage;

// All three arguments are required; with fewer, indexing args throws before anything is created.
var (username, password, file) = (args[0], args[1], args[2]);
var creds = new LoginCredentials { Username = username, Password = password };
// The cache folder under the temp directory is not deleted at the end of the run.
var storageFactory = new FileKeyValueStorageFactory(Path.Combine(Path.GetTempPath(), "ixririx-example-cache"));
// Disposing at the end of the top-level statements also ends the provider's notices.
using var provider = new AzureCloudProvider(storageFactory);
provider.ConfigurationChanged += (sender, e) => Console.WriteLine("notice: ConfigurationChanged");
provider.PoliciesChanged += (sender, e) => Console.WriteLine("notice: PoliciesChanged");

await provider.InitializeConfig(creds, "example");
Console.WriteLine($"configuration: {string.Join(", ", provider.Items.Select(item => $"{item.Key}={item.Value}"))}");
// The item is added when the key is missing, so this also works on a first run.
provider.GetOrAddItem("greeting").Value = $"hello at {DateTime.Now:T}";
await provider.SaveConfig();
Console.WriteLine($"configuration saved: {string.Join(", ", provider.Items.Select(item => $"{item.Key}={item.Value}"))}");

// A failure here is printed, and GetPolicies below still runs.
await Administrate(async () =>
{
    using var http = new HttpClient();
    var policy = new[] { new { id = "CRM", name = "CRM", value = true }, new { id = "Presence", name = "Presence", value = false } };
    var body = new StringContent(JsonConvert.SerializeObject(new { username, policy }), Encoding.UTF8, "application/json");
    (await http.PostAsync(AzureCloudProvider.PolicyUrl, body)).EnsureSuccessStatusCode();
});
// GetPolicies can give null (as with NoCloudConfig), so the empty array keeps the loop from
// throwing.
foreach (var policy in await provider.GetPolicies(creds, "example") ?? new Policy[0])
{
    Console.WriteLine($"policy: {policy.PolicyFeature} ({policy.Name}) active: {policy.IsActive}");
}

await provider.InitializeNotes(creds, "example");
Console.WriteLine($"notes: {provider.Notes}");
provider.Notes = $"noted at {DateTime.Now:T}";
await provider.SaveNotes();
Console.WriteLine($"notes saved: {provider.Notes}");

await Administrate(async () =>
{
    var account = CloudStorageAccount.Parse(Preferences.Default.GetString(PreferencesKey.AzureStorageConnectionString));
    // The upload needs the container to exist; CreateIfNotExistsAsync leaves an existing one as it
    // is.
    await account.CreateCloudBlobClient().GetContainerReference("uploads").CreateIfNotExistsAsync();
    using var stream = File.OpenRead(file);
    Console.WriteLine($"link: {await new AzureCloudService().UploadForDirectLink("uploads", Path.GetFileName(file), stream)}");
});

// Notices arriving during this wait are still printed, since the provider is disposed only
// afterwards.
await Task.Delay(TimeSpan.FromSeconds(3));

// The administrator's side (policies, the container) and the upload: a failure is told, and the run goes on.
static async Task Administrate(Func<Task> action)
{
    try
    {
        await action();
    }
    catch (Exception e)
    {
        Console.WriteLine($"failed: {e.Message}");
    }
}
