/*
 * Uploads a stream as a block blob into a named container of the storage account given by a
 * connection string in preferences, and returns the blob's absolute URI as a direct link.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using IXRIRIX.Common.Cloud;
using IXRIRIX.Common.Preferences;

namespace IXRIRIX.Cloud.Azure
{
    public class AzureCloudService : ICloudService
    {
        private readonly CloudStorageAccount _storageAccount;
        private readonly CloudBlobClient _storageClient;

        public AzureCloudService()
        {
            _storageAccount = CloudStorageAccount.Parse(Preferences.Default.GetString(PreferencesKey.AzureStorageConnectionString));
            _storageClient  = _storageAccount.CreateCloudBlobClient();
        }

        public async Task<string> UploadForDirectLink(string bucket, string key, Stream stream)
        {
            // This only builds a reference and does not create the container, so the container
            // must already exist.
            var container = _storageClient.GetContainerReference(bucket);

            var blob = container.GetBlockBlobReference(key);
            await blob.UploadFromStreamAsync(stream);

            // The URI carries no access token.
            return blob.Uri.AbsoluteUri;
        }
    }
}
