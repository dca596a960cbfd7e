using System.IO;
using System.Threading.Tasks;

namespace IXRIRIX.Common.Cloud
{
    public interface ICloudService
    {
        /// <summary>
        /// Returns a link under which the uploaded object can be read directly.
        /// </summary>
        Task<string> UploadForDirectLink(string bucket, string key, Stream stream);
    }
}
