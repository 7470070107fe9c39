/*
 * Provides a flat document source whose catalogue comes from a subclass's GetOnlineDocuments.
 * Every lookup (GetDocumentUrls, Search, GetDocumentInfo) first checks whether the catalogue is
 * missing or older than five minutes. If so, it refetches the catalogue and copies each entry into
 * the inherited InfoCache, keyed by URL. A local copy lives in LocalDirectory and is judged older
 * or newer by comparing the file's write time with the document's LastWrite. Display resources are
 * static, so every provider shares them once InitResources sets them, and settings round-trip
 * through XML child elements.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using DRAVEVIO.Robotics.RobotStudio.Documents;

namespace RobotStudio.API.Internal
{
    public abstract class OnlineDocumentProvider : DocumentProvider
    {
        /// <summary>
        /// Shared by all provider instances and empty until InitResources is called.
        /// </summary>
        static string _typeDisplayName = string.Empty;
        static Image _folder;
        static Image _unavailable;
        /// <summary>
        /// Local-time moment of the last fetch; meaningful only once _onlineDocuments is non-null.
        /// </summary>
        DateTime _latestOnlineUpdateTimeStamp;
        /// <summary>
        /// Null until the first fetch, which is how IsNewUpdateRequired detects that none has
        /// happened.
        /// </summary>
        DocumentInfo[] _onlineDocuments;
        /// <summary>
        /// Subclasses fetch the whole catalogue here; it is called whenever a lookup finds the data
        /// missing or stale.
        /// </summary>
        protected internal abstract DocumentInfo[] GetOnlineDocuments();

        public static void InitResources(string typeDisplayName, Image folder, Image remote, Image unavailable)
        {
            _typeDisplayName = typeDisplayName;
            _folder = folder;
            _unavailable = unavailable;
        }

        public override string TypeDisplayName
        {
            get
            {
                return _typeDisplayName;
            }
        }

        /// <summary>
        /// Available is always true in this class, so the folder image is returned unless a
        /// subclass overrides Available.
        /// </summary>
        public override Image Icon
        {
            get
            {
                if (Available)
                {
                    return _folder;
                }
                else
                {
                    return _unavailable;
                }
            }
        }

        public override string FolderSeparator
        {
            get { return @"\"; }
        }

        public override bool Available
        {

            get
            {
                return true;
            }

        }

        /// <summary>
        /// The catalogue is flat: no subfolders are reported, and GetDocumentUrls returns every
        /// document for any folder URL.
        /// </summary>
        protected internal override IEnumerable<string> GetFolderUrls(string folderUrl)
        {
            return new string[] { };
        }

        protected internal override IEnumerable<string> GetDocumentUrls(string folderUrl)
        {
            // Refreshing first guarantees _onlineDocuments is non-null at the Select below.
            if (IsNewUpdateRequired())
            {
                GetOnlineDocumentsMetaData();
            }
            return _onlineDocuments.Select(documentInfo => documentInfo.Url);
        }

        protected internal override void Search(SearchSpec spec)
        {
            if (this.IsNewUpdateRequired())
            {
                this.GetOnlineDocumentsMetaData();
            }
            // Each match is raised separately and carries the caller's spec.Tag.
            foreach (DocumentInfo docInfo in _onlineDocuments.Where((DocumentInfo d) => spec.Match(d)))
            {
                base.RaiseDocumentResult(docInfo, spec.Tag);
            }
        }

        void GetOnlineDocumentsMetaData()
        {
            // The timestamp is set only after the fetch and caching succeed, so an exception
            // leaves the data missing or stale and the next lookup tries again.
            _onlineDocuments = GetOnlineDocuments();
            AddToCache(_onlineDocuments);
            _latestOnlineUpdateTimeStamp = System.DateTime.Now;
        }

        /// <summary>
        /// True when nothing has been fetched or the last fetch is over five minutes old; a fetch 4
        /// minutes ago is reused, one 6 minutes ago is refetched.
        /// </summary>
        bool IsNewUpdateRequired()
        {
            if (this._onlineDocuments == null)
            {
                return true;
            }
            if ((System.DateTime.Now - this._latestOnlineUpdateTimeStamp).TotalMinutes > 5.0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds new URLs and overwrites known ones, so the latest fetch wins; nothing is removed
        /// here, so a URL dropped by the service keeps its last info.
        /// </summary>
        void AddToCache(IEnumerable<DocumentInfo> result)
        {
            foreach (var docInfo in result)
            {
                if (!InfoCache.ContainsKey(docInfo.Url))
                {
                    InfoCache.Add(docInfo.Url, docInfo);
                }
                else
                {
                    InfoCache[docInfo.Url] = docInfo;
                }
            }
        }

        public override DocumentInfo GetDocumentInfo(string documentUrl)
        {
            if (IsNewUpdateRequired())
            {
                GetOnlineDocumentsMetaData();
            }
            DocumentInfo documentInfo;
            // An unknown URL leaves documentInfo at its default value, which is returned as is.
            InfoCache.TryGetValue(documentUrl, out documentInfo);
            return documentInfo;
        }

        public override FolderInfo GetFolderInfo(string folderUrl)
        {
            return new FolderInfo(this, folderUrl, DisplayName);
        }

        protected internal override string GetLocalCopy(string documentUrl)
        {
            // Takes the text after the last '=' and lowercases it, e.g. "get?id=7&file=Arm.RSLIB"
            // gives "arm.rslib"; a URL without '=' is used whole.
            var fileName = documentUrl.Split('=').Last().ToLowerInvariant();
            return Path.Combine(this.LocalDirectory, fileName);
        }

        protected internal override DocumentInfo GetLocalCopyInfo(string relativePath)
        {
            // The relative path is looked up as a document URL in the refreshed cache.
            return this.GetDocumentInfo(relativePath);
        }

        protected internal override LocalCopyStatus GetLocalCopyStatus(DocumentInfo docInfo)
        {
            // Unlike GetLocalCopy, this path uses the document's FileName unchanged.
            var localFileName = Path.Combine(this.LocalDirectory, docInfo.FileName);
            if (!File.Exists(localFileName))
            {
                return LocalCopyStatus.LocalCopyNotFound;
            }
            // The file's write time is taken in UTC and compared with LastWrite; equal times mean
            // the copy is valid.
            DateTime localLastWriteTime = File.GetLastWriteTimeUtc(localFileName);
            DateTime remoteLastWriteTime = docInfo.LastWrite;
            if (localLastWriteTime < remoteLastWriteTime)
            {
                return LocalCopyStatus.LocalCopyOlder;
            }
            if (localLastWriteTime > remoteLastWriteTime)
            {
                return LocalCopyStatus.LocalCopyNewer;
            }
            return LocalCopyStatus.LocalCopyValid;
        }

        protected internal override bool IsFolderAvailable(string folderUrl)
        {
            return true;
        }

        protected internal override bool IsDocumentAvailable(string documentUrl)
        {
            return true;
        }

        public override string GetParentUrl(string url)
        {
            return string.Empty;
        }

        /// <summary>
        /// Each setting is written as a child element, GalleryStyle as its member name (e.g.
        /// "Flat") and booleans as XmlConvert "true"/"false", the forms LoadConfiguration parses
        /// back.
        /// </summary>
        public override void SaveConfiguration(XmlElement configElement)
        {
            configElement.SetAttribute("id", this.Id);
            AppendElement(configElement, "Url", this.Url);
            AppendElement(configElement, "AbsoluteUrl", string.Empty);
            AppendElement(configElement, "DisplayName", this.DisplayName);
            AppendElement(configElement, "Filter", this.Filter);
            AppendElement(configElement, "GalleryMenu", this.GalleryMenu);
            AppendElement(configElement, "GalleryStyle", this.GalleryStyle.ToString());
            AppendElement(configElement, "IncludeInSearch", XmlConvert.ToString(this.IncludeInSearch));
            AppendElement(configElement, "LocalDirectory", this.LocalDirectory);
            AppendElement(configElement, "Locked", XmlConvert.ToString(this.Locked));
        }

        public override void LoadConfiguration(XmlElement configElement)
        {
            this.Id = configElement.GetAttribute("id");
            this.Url = GetElement(configElement, "Url");
            this.DisplayName = GetElement(configElement, "DisplayName");
            this.Filter = GetElement(configElement, "Filter");
            this.GalleryMenu = GetElement(configElement, "GalleryMenu");
            // Enum.Parse throws if the stored text names no GalleryStyle member; numeric text such
            // as "2" is also accepted.
            this.GalleryStyle = (GalleryStyle)Enum.Parse(typeof(GalleryStyle), GetElement(
                configElement
                , "GalleryStyle"));
            // XmlConvert.ToBoolean accepts only "true", "false", "1" or "0", with optional
            // surrounding whitespace, and throws otherwise.
            this.IncludeInSearch = XmlConvert.ToBoolean(GetElement(configElement, "IncludeInSearch"));
            this.Locked = XmlConvert.ToBoolean(GetElement(configElement, "Locked"));
        }
    }
}
