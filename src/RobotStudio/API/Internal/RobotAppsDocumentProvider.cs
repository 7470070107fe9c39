/*
 * Fetches an XML catalogue from the service at Url and turns each Document element that passes the
 * file-name filter into a DocumentInfo. Thumbnails for those documents load concurrently into a
 * temp-folder image cache shared by all instances. GetOnlineDocuments downloads the text, parses
 * it and blocks on the asynchronous per-document parsing; a network failure gives an empty
 * catalogue. Documents are downloaded on demand into a per-provider folder under the temp path,
 * and GetLocalPath keeps every local file inside that folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Documents;
using Task = System.Threading.Tasks.Task;

namespace RobotStudio.API.Internal
{
    public class RobotAppsDocumentProvider : OnlineDocumentProvider
    {
        /// <summary>
        /// A single folder under the temp path, shared by every instance; thumbnails are cached
        /// there by file name.
        /// </summary>
        private string _imageCacheDir;

        public RobotAppsDocumentProvider() : base()
        {
            IncludeInSearch = true;
            
            // Uses the Id set by the base constructor; constructors that assign Id run after this
            // one and leave LocalDirectory unchanged.
            LocalDirectory = Path.Combine(Path.GetTempPath(), this.Id);
            _imageCacheDir = Path.Combine(Path.GetTempPath(), "RobotAppsDocumentProvider_ImageCache");
            // Not guarded, so a failure here escapes the constructor, unlike CreateLocalDirectory,
            // which logs and continues.
            Directory.CreateDirectory(_imageCacheDir);

            CreateLocalDirectory();
        }

        void CreateLocalDirectory()
        {
            try
            {
                if (!Directory.Exists(this.LocalDirectory))
                {
                    Directory.CreateDirectory(this.LocalDirectory);
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.LogException("RobotAppsDocumentProvider could not create directory for local storage: " + e.Message, e, true);
            }
        }

        public RobotAppsDocumentProvider(string id) : this ()
        {
            this.Id = id;
        }

        public RobotAppsDocumentProvider(string id, string url, string displayName, string filter) : this() 
        {
            this.Id = id;
            // Trailing Path.DirectorySeparatorChar characters are stripped, e.g. "list\\" becomes
            // "list" on Windows.
            this.Url = url.TrimEnd(Path.DirectorySeparatorChar);
            this.DisplayName = displayName;
            this.Filter = filter;
        }

        protected internal override DocumentInfo[] GetOnlineDocuments()
        {
            // Uses the system proxy with the current user's credentials and decodes the reply as
            // UTF-8.
            WebClient webClient = new WebClient();
            webClient.Proxy = WebRequest.GetSystemWebProxy();
            webClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
            webClient.Encoding = Encoding.UTF8;

            try
            {
                Uri uri = new Uri(Url);
                string response = webClient.DownloadString(uri);
                return Deserialize(response);
            }
            catch (WebException)
            {
                // A WebException yields an empty catalogue, which the base class caches and
                // timestamps like a real one, so no retry happens for five minutes; an XML parse
                // error is not caught here.
                return new DocumentInfo[] { };
            }
            finally
            {
                webClient.Dispose();
            }
        }

        DocumentInfo[] Deserialize(string serviceResponse)
        {
            XDocument documents = XDocument.Parse(serviceResponse);
            return Parse(documents);
        }

        DocumentInfo[] Parse(XDocument documents)
        {
            // Runs the async parse on the thread pool and blocks for it, so its continuations do
            // not need the caller's synchronization context; any failure surfaces as an
            // AggregateException.
            return Task.Run(() => ParseAsync(documents)).Result;
        }

        async Task<DocumentInfo[]> ParseAsync(XDocument documents)
        {
            XElement folder = documents.Element("Documents");
            if (folder == null)
            {
                // A response without a Documents root yields an empty catalogue.
                return new DocumentInfo[] { };
            }
            // Task.WhenAll returns results in source order, so the array follows the XML document
            // order; one failing element fails the whole parse.
            return await Task.WhenAll(folder
                .Elements("Document")
                .Where(document => IsIncludedInFilter(GetPropertyValue(document, "FileName")))
                .Select(document => ParseAsync(document)));
        }

        async Task<DocumentInfo> ParseAsync(XElement document)
        {
            // get download information
            var url = GetPropertyValue(document, "FileUrl");
            var fileName = GetPropertyValue(document, "FileName");

            var title = GetPropertyValue(document, "Title");
            var rating = GetPropertyValue(document, "Rating");
            var author = GetPropertyValue(document, "Author");
            var version = GetPropertyValue(document, "VersionName");

            // get thumbnail; a document without one has no preview
            var previewUrl = GetPropertyValue(document, "ThumbnailUrl");
            Uri previewUri = string.IsNullOrEmpty(previewUrl) ? null : new Uri(previewUrl);

            // Accepts either decimal separator and then rounds half to even: "1,5" becomes 1.5 and
            // then 2. A missing FileSize is empty text and throws FormatException.
            var fileSize = Convert.ToInt32(Convert.ToDouble(GetPropertyValue(document, "FileSize").Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture));
            // Parsed with the current culture; a missing value throws.
            DateTime lastFileUpdate = DateTime.Parse(GetPropertyValue(document, "LastFileUpdate"));

            string localPath = GetLocalPath(fileName);
            // A name that GetLocalPath rejects is reported as not downloaded.
            bool downloaded = localPath != null && File.Exists(localPath);

            // document description
            string fileType = GetPropertyValue(document.Element("Type"), "Name");

            // asynchronously load preview

            var preview = await GetPreviewAsync(previewUri);
            return new DocumentInfo(this, url, fileName, title, fileType, author, version, string.Empty, preview, fileSize, lastFileUpdate, online: true, downloaded: downloaded, rating: rating, previewUrl: previewUri);
        }

        /// <summary>
        /// "*.*" accepts any name with an extension; otherwise each ';'-separated pattern has its
        /// '*' removed and is matched as a suffix in any case, e.g. "*.rslib" matches "A.RSLIB".
        /// </summary>
        bool IsIncludedInFilter(string fileName)
        {
            if (this.Filter == "*.*")
            {
                return !string.IsNullOrEmpty(Path.GetExtension(fileName));
            }

            var filters = this.Filter.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var filter in filters)
            {
                if (fileName.EndsWith(filter.Replace("*", ""), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private string GetLocalPath(string fileName)
        {
            // Normalizes the base to a full path ending in exactly one separator, e.g.
            // "C:\Temp\abc" becomes "C:\Temp\abc\".
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(this.LocalDirectory) ? "." : this.LocalDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName ?? string.Empty));
            // Rejects names that resolve outside the base or to the base itself. Under
            // "C:\Temp\abc\", "..\x.rslib" resolves to "C:\Temp\x.rslib" and an empty name to the
            // base, so both give null.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || fullPath.Length == baseDir.Length)
            {
                return null;
            }
            return fullPath;
        }

        private static string GetPropertyValue(XElement document, string name)
        {
            if (document == null)
            {
                return string.Empty;
            }
            XElement propertyElement = document.Element(name);
            if (propertyElement == null)
            {
                return string.Empty;
            }
            // Value joins the text of all descendant nodes of the element.
            return propertyElement.Value;
        }

        async Task<Image> GetPreviewAsync(Uri previewUrl)
        {
            if (previewUrl == null)
            {
                return null;
            }
            
            var invalidChars = Path.GetInvalidFileNameChars();
            // The cache file is named after the last URL segment only, so same-named thumbnails on
            // different paths share one cached file.
            var fileName = Path.GetFileName(previewUrl.ToString());
            // Any character not allowed in a file name means no preview is cached or loaded.
            var matches = fileName.Intersect(invalidChars);
            if (matches.Any())
            {
                return null;
            }

            string cachedPreviewPath = Path.Combine(_imageCacheDir, fileName);
            // Names containing this text are never fetched and give no preview.
            if (cachedPreviewPath.Contains("default7thumbnail.gif"))
            {
                return null;
            }

            if (previewUrl.ToString().EndsWith(".rslib", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A cached file is reused without asking the server; a failed download is ignored, so
            // LoadCachedImage finds no file and returns null.
            if (!File.Exists(cachedPreviewPath))
            {
                try
                {
                    using (WebClient webClient = new WebClient())
                    {
                        await webClient.DownloadFileTaskAsync(previewUrl, cachedPreviewPath);
                    }
                }
                catch(WebException)
                {
                    // eat up the exception
                }
            }
            
            return LoadCachedImage(cachedPreviewPath);
        }

        /// <summary>
        /// Returns null for a missing file or one GDI+ cannot decode, which Image.FromFile reports
        /// as OutOfMemoryException; a loaded image keeps its file locked until it is disposed.
        /// </summary>
        static Image LoadCachedImage(string path)
        {
            Image img = null;
            if (File.Exists(path))
            {
                try
                {
                    img = Image.FromFile(path);
                }
                catch (OutOfMemoryException)
                {
                    // eat up the exception as we cannot do anything about the exception - perhaps cached version of the thumbnail is not a valid image or corrupt
                }
            }
            return img;
        }

        protected internal override async Task<string> GetLocalCopyAsync(DocumentInfo documentInfo)
        {
            // Names that would leave LocalDirectory are rejected before any network access.
            string localPath = GetLocalPath(documentInfo.FileName);
            if (localPath == null)
            {
                throw new InvalidOperationException("Invalid document file name: " + documentInfo.FileName);
            }
            FileInfo result = new FileInfo(localPath);
            // An existing local file is returned as is, without comparing it with the server
            // version.
            if (result.Exists)
            {
                return result.FullName;
            }

            // Downloads under a ".dl" name and renames only when complete, so the final name
            // checked by the Exists tests here and in ParseAsync never refers to a partial file.
            var tempPath = new FileInfo(result.FullName + ".dl");
            // get file from server
            using (WebClient client = new WebClient())
            {
                await client.DownloadFileTaskAsync(documentInfo.Url, tempPath.FullName);
            }

            // MoveTo throws if the final file appeared in the meantime, e.g. from a concurrent
            // call for the same document.
            tempPath.MoveTo(result.FullName);

            return result.FullName;
        }
    }
}
