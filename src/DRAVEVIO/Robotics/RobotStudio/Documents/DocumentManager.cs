using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.API.Internal.ExtensionManagement;

namespace DRAVEVIO.Robotics.RobotStudio.Documents
{
	/// <summary>
	/// Manages all possible document sources, and delegates search queries
	/// to them.
	/// </summary>
	/// <remarks>
	/// Stores and manages a set of document providers, delegates browsing
	/// and searching requests to them, by using the SearchSpec/DocumentEventArgs
	/// and BrowseSpec/DocumentEventArgs class combination.
	/// A document search is performed in a seperate thread, regardless if the
	/// provider performes the search in a seperate thread or not.
	/// </remarks>
	public static class DocumentManager
	{
		private static readonly Collection<Type> _providerTypes;
		private static readonly Collection<UrlSubstitution> _urlSubstitutions;
		private static string _configPath;
		private static Timer _purgeTimer;
		/// <summary>
		/// Volatile because worker threads read it in the search loop and in the Raise methods
		/// while Shutdown sets it on another thread.
		/// </summary>
		private static volatile bool _shutdown;
		private static readonly XmlReaderSettings _xmlReaderSettings;
		private static readonly XmlParserContext _xmlParserContext;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Reviewed. Suppression is OK here."), global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Reviewed. Suppression is OK here.")]
		static DocumentManager()
		{
			// The static constructor runs once before first use; a missing or invalid schema file
			// makes it throw and leaves the type unusable.
			DocumentManager._providerTypes = new Collection<Type>();
			DocumentManager._urlSubstitutions = new Collection<UrlSubstitution>();
			DocumentManager._xmlReaderSettings = new XmlReaderSettings();
			// A shared name table lets the namespace manager and parser context below resolve
			// names against the same reader settings.
			DocumentManager._xmlReaderSettings.NameTable = new NameTable();
			// Validation uses the schema under the application's data directory; every file loaded
			// with these settings must match it.
			using (XmlTextReader schemaReader = new XmlTextReader(Path.Combine(RobotStudioAPI.DataDirectory, "Schemas\\DocumentProviderSchema.xsd")))
			{
				DocumentManager._xmlReaderSettings.Schemas.Add("urn:dravevio-robotics-robotstudio-documentprovider", schemaReader);
			}
			DocumentManager._xmlReaderSettings.ValidationType = ValidationType.Schema;
			XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(DocumentManager._xmlReaderSettings.NameTable);
			// The empty prefix maps to the provider namespace, so config files may omit an
			// explicit xmlns and still validate.
			xmlNamespaceManager.AddNamespace("", "urn:dravevio-robotics-robotstudio-documentprovider");
			DocumentManager._xmlParserContext = new XmlParserContext(DocumentManager._xmlReaderSettings.NameTable, xmlNamespaceManager, "", XmlSpace.Default);
			// The file system provider is registered as the default usable type before any
			// configuration is loaded.
			DocumentManager.ProviderTypes.Add(typeof(FileSystemDocumentProvider));
			DocumentManager.Providers = new DocumentProviderCollection();
			// The Id placeholder maps to the 32-bit program files folder; the third argument holds
			// the last segment of the native folder name.
			DocumentManager.UrlSubstitutions.Add(new UrlSubstitution("%PROGRAMFILES%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))));
			DocumentManager.UrlSubstitutions.Add(new UrlSubstitution("%COMMONPROGRAMFILES%", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles))));
		}

		/// <summary>
		/// Initializes the DocumentManager.
		/// </summary>
		/// <remarks>
		/// Initializes the DocumentManager, loads document providers from the
		/// document provider file.
		/// </remarks>
		public static void Initialize()
		{
			// Providers are loaded before the timer is started, so the first purge already sees
			// them.
			DocumentManager.LoadProviders();
			// The timer is kept in a field, so it is not collected; the first purge runs after
			// 120000 ms, that is 2 minutes, and then every 2 minutes, passing 120 to each provider.
			(DocumentManager._purgeTimer = new Timer(delegate(object e)
			{
				// Runs on a timer thread and enumerates a copy of Providers taken under their lock.
				foreach (DocumentProvider provider in DocumentManager.Providers)
				{
					provider.TimerPurgeCache(120);
				}
			})).Change(120000, 120000);
		}

		/// <summary>
		/// Loads document providers at startup from XML configuration file.
		/// </summary>
		private static void LoadProviders()
		{
			// Fixed per-user path under local application data; Shutdown later writes back to this
			// same path.
			DocumentManager._configPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"DRAVEVIO Industrial IT\Robotics IT\RobotStudio\DocumentProviders.xml");
			// A missing file is not an error; the manager then starts with only the package
			// providers below.
			if (File.Exists(DocumentManager._configPath))
			{
				try
				{
					// Any exception from the import is swallowed, so a broken config file never
					// stops startup.
					DocumentManager.ImportProviders(DocumentManager._configPath);
				}
				catch
				{
				}
			}
			// Each station library component from an installed extension package becomes its own
			// provider over its folder.
			foreach (PackageComponent component in ExtensionManager.Instance.GetComponentsByType(PackageComponentType.StationLibraries))
			{
				try
				{
					// Only files matching *.rslib are listed from the component folder, titled by
					// the package name.
					FileSystemDocumentProvider fileSystemDocumentProvider = new FileSystemDocumentProvider(component.FullPath, component.Package.Title, "*.rslib");
					// Not persistent, so ExportProviders leaves these out and they are rebuilt
					// from the packages on every start.
					fileSystemDocumentProvider.Persistent = false;
					fileSystemDocumentProvider.IncludeInSearch = true;
					fileSystemDocumentProvider.GalleryStyle = GalleryStyle.Flat;
					fileSystemDocumentProvider.GalleryMenu = "MenuComponents";
					DocumentManager.Providers.Add(fileSystemDocumentProvider);
				}
				catch (System.Exception ex)
				{
					// One bad component is logged and skipped; the rest still get added.
					Logger.AddMessage(new ExceptionLogMessage(string.Format("Failed to add libraries from Distribution Package {0}, component {1} to the gallery.", component.Package.Title, component.Name), ex));
				}
			}
		}

		/// <summary>
		/// Shuts the Document Manager down.
		/// </summary>
		/// <remarks>
		/// Exports the configured document providers to the configuration file
		/// for persistent document providers, then closes all document
		/// providers and clears all internal variables.
		/// Should be called when the application shuts down.
		/// </remarks>
		public static void Shutdown()
		{
			// Set first so worker threads stop raising events and searches stop at their next
			// provider check.
			DocumentManager._shutdown = true;
			try
			{
				// Export happens before Clear, because export reads the providers that Clear
				// removes; errors from either are swallowed.
				DocumentManager.ExportProviders(DocumentManager._configPath);
				DocumentManager.Providers.Clear();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Gets the provider types that may be used.
		/// </summary>
		public static Collection<Type> ProviderTypes
		{
			get
			{
				return DocumentManager._providerTypes;
			}
		}

		/// <summary>
		/// Gets a collection of URL substitutions.
		/// </summary>
		public static Collection<UrlSubstitution> UrlSubstitutions
		{
			get
			{
				return DocumentManager._urlSubstitutions;
			}
		}

		/// <summary>
		/// Gets the collection of document providers.
		/// </summary>
		public static DocumentProviderCollection Providers
		{
			get;
			private set;
		}

		/// <summary>
		/// Validates the file against the schema, then builds one provider per DocumentProvider
		/// element; on any load error it reports and returns what it could parse.
		/// </summary>
		public static IEnumerable<DocumentProvider> LoadProviders(string fileName)
		{
      List<DocumentProvider> providers = new List<DocumentProvider>();
			XmlDocument xmlDocument = new XmlDocument();
			try
			{
				using (XmlReader reader = XmlReader.Create(fileName, DocumentManager._xmlReaderSettings, DocumentManager._xmlParserContext))
				{
					xmlDocument.Load(reader);
				}
				// The schema alone does not fix the root element name, so it is checked here.
				if (xmlDocument.DocumentElement.LocalName != "DocumentProviders")
				{
					throw new XmlSchemaValidationException("invalid root element");
				}
				// Reloads the file without validation after it passed; if the validated load
				// failed, the document stays empty and the loop below finds nothing.
				xmlDocument.Load(fileName);
			}
			catch (System.Exception e)
			{
				DocumentManager.RaiseError(new ExceptionEventArgs(e));
			}
			foreach (XmlElement providerElement in xmlDocument.SelectNodes("/DocumentProviders/DocumentProvider"))
			{
				try
				{
					// The type attribute holds "FullName, AssemblyName" as written by
					// ExportProviders; an unresolved type returns null and is skipped silently.
					System.Type type = System.Type.GetType(providerElement.GetAttribute("type"));
					if (type != null)
					{
						// Each provider type needs a public parameterless constructor; otherwise
						// the lookup returns null, the call throws, and the error is reported.
						DocumentProvider documentProvider = (DocumentProvider)type.GetConstructor(System.Type.EmptyTypes).Invoke(new object[0]);
						documentProvider.LoadConfiguration(providerElement);
						providers.Add(documentProvider);
					}
				}
				catch (System.Exception e)
				{
					// A failure in one element is reported and the next element is still tried.
					DocumentManager.RaiseError(new ExceptionEventArgs(e));
				}
			}
			return providers;
		}

		/// <summary>
		/// Adds document providers from a configuration file to the document
		/// manager.
		/// </summary>
		/// <remarks>
		/// This static method adds document providers from a configuration file
		/// to the document manager.
		/// </remarks>
		/// <param name="fileName">The configuration file.</param>
		private static void ImportProviders(string fileName)
		{
			foreach (DocumentProvider provider in DocumentManager.LoadProviders(fileName))
			{
				DocumentManager.Providers.Add(provider);
			}
		}

		/// <summary>
		/// Stores configuration for persistent document providers in the
		/// format of an XML configuration file.
		/// </summary>
		/// <remarks>
		/// This static method stores configuration for persistent document
		/// providers in the format of an XML configuration file. The 
		/// document providers will be readded when Import is invoked
		/// with the same file.
		/// </remarks>
		/// <param name="fileName">The name of XML file that will be created.
		/// If the file already existing it willi be overwritten.</param>
		private static void ExportProviders(string fileName)
		{
			List<DocumentProvider> providers = new List<DocumentProvider>();
			foreach (DocumentProvider provider in DocumentManager.Providers)
			{
				// Only persistent providers are saved, which leaves out the package library
				// providers created at startup.
				if (provider.Persistent)
				{
					providers.Add(provider);
				}
			}
			DocumentManager.ExportProviders(fileName, providers);
		}
		public static void ExportProviders(string fileName, IEnumerable<DocumentProvider> providers)
		{
			XmlDocument xmlDocument = new XmlDocument();
			XmlElement root = xmlDocument.CreateElement("DocumentProviders");
			xmlDocument.AppendChild(root);
			foreach (DocumentProvider provider in providers)
			{
				XmlElement providerElement = xmlDocument.CreateElement("DocumentProvider");
				// Writes the type name with the short assembly name so that Type.GetType can
				// resolve it again on load.
				string typeName = provider.GetType().FullName + ", " + provider.GetType().Assembly.GetName().Name;
				providerElement.SetAttribute("type", typeName);
				root.AppendChild(providerElement);
				// The element is attached before the provider fills it, so the provider writes
				// into a node already in the document.
				provider.SaveConfiguration(providerElement);
			}
			// Overwrites any existing file at that path.
			xmlDocument.Save(fileName);
		}

		/// <summary>
		/// Invoke a search with specified options in a new thread.
		/// </summary>
		/// <remarks>
		/// Invoke a search specified in the provided SearchSpec argument, setting its
		/// properties. The first parameter of the SearchSpec
		/// must be the object that will call this method. This object will
		/// only receive search results from the particular search query.
		/// </remarks>
		/// <param name="spec">Specification of the search request.</param>
		public static void BeginSearch(SearchSpec spec)
		{
			// Returns at once; results, errors and SearchComplete arrive later through the static
			// events.
			ThreadPool.QueueUserWorkItem(new WaitCallback(DocumentManager.ThreadSearch), spec);
		}
		/// <summary>
		/// Invoke a browse specification in a new thread.
		/// </summary>
		/// <remarks>
		/// Invoke a search specified in the provided BrowseSpec argument, setting its
		/// properties. 
		/// The first parameter of the BrowseSpec must be the object that
		/// will call this method. This object will only receive search (sic!)
		/// results from the particular search query. 
		/// </remarks>
		/// <param name="spec">Specification of the browse operation.</param>
		public static void BeginBrowse(BrowseSpec spec)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(DocumentManager.ThreadBrowse), spec);
		}
		/// <summary>
		/// Invoke a browse specification synchronously in the current thread.
		/// </summary>
		/// <remarks>
		/// Invoke a search specified in the provided BrowseSpec argument, setting its
		/// properties. 
		/// The first parameter of the BrowseSpec must be the object that
		/// will call this method. This object will only receive search (sic!)
		/// results from the particular search query. 
		/// </remarks>
		/// <param name="spec">Specification of the browse operation.</param>
		public static void BrowseSync(BrowseSpec spec)
		{
			// Runs on the calling thread and blocks on the Providers lock until any running search
			// or browse is done.
			DocumentManager.ThreadBrowse(spec);
		}

		/// <summary>
		/// Finds a document, as known by the document manager.
		/// </summary>
		/// <remarks>
		/// Finds a document from a path/URL, sequentially searching all
		/// available document providers for an exact match.
		/// </remarks>
		/// <param name="documentUrl">The URL of the document to find.</param>
		/// <returns>The first encountered DocumentInfo object matching the
		/// URL, or null if not found.</returns>
		public static DocumentInfo FindDocument(string documentUrl)
		{
			foreach (DocumentProvider provider in DocumentManager.Providers)
			{
				// The URL is matched by prefix against each provider in order, and the first match
				// wins even if GetDocumentInfo returns null.
				if (documentUrl.StartsWith(provider.Url, System.StringComparison.InvariantCultureIgnoreCase))
				{
					// Removes the provider URL and one folder separator, leaving the relative part
					// the provider expects.
					return provider.GetDocumentInfo(documentUrl.Substring(provider.Url.Length + provider.FolderSeparator.Length));
				}
				// The + 1 assumes a one-character separator after LocalDirectory; providers without
				// a local directory are skipped, so an empty prefix cannot match every path.
				if (!string.IsNullOrEmpty(provider.LocalDirectory) && documentUrl.StartsWith(provider.LocalDirectory, System.StringComparison.InvariantCultureIgnoreCase))
				{
					return provider.GetLocalCopyInfo(documentUrl.Substring(provider.LocalDirectory.Length + 1));
				}
			}
			return null;
		}

		/// <summary>
		/// Gets a local copy of the specified document.
		/// </summary>
		/// <remarks>
		/// This method returns the path to the document as a local file.
		/// If the document is available locally, only the path to the file
		/// is return. If the document is available at a remote location,
		/// and it is not downloaded, this method will download the document
		/// as a local file and return the path, possibly blocking until
		/// the download is completed.
		/// </remarks>
		/// <param name="documentInfo">The document to get a local copy of.
		/// </param>
		/// <returns>The path to the local copy of the document.</returns>
		public static string GetLocalCopy(DocumentInfo documentInfo)
		{
			try
			{
				// Can block while a remote document is downloaded; any error is reported and an
				// empty string is returned in place of a path.
				return documentInfo.Provider.GetLocalCopy(documentInfo.Url);
			}
			catch (System.Exception e)
			{
				DocumentManager.RaiseError(new ExceptionEventArgs(e));
			}
			return string.Empty;
		}

		public static Task<string> GetLocalCopyAsync(DocumentInfo documentInfo)
		{
			return documentInfo.Provider.GetLocalCopyAsync(documentInfo);
		}
		/// <summary>
		/// Gets the DocumentInfo for a local copy.
		/// </summary>
		/// <remarks>
		/// This method returns the DocumentInfo for a local copy, which has
		/// already been resolved through a document provider. Local copies
		/// that have been resolved elsewhere of the document manager, will
		/// not be found.
		/// </remarks>
		/// <returns>The DocumentInfo object for the local copy, or null if no
		/// document with such a local copy was found.</returns>
		public static DocumentInfo GetLocalCopyInfo(string localPath)
		{
			foreach (DocumentProvider provider in DocumentManager.Providers)
			{
				// Providers without a local directory are skipped, so an empty prefix cannot match
				// every path.
				if (!string.IsNullOrEmpty(provider.LocalDirectory) && localPath.StartsWith(provider.LocalDirectory, System.StringComparison.InvariantCultureIgnoreCase))
				{
					try
					{
						// Skips the directory and one separator character to get the
						// provider-relative name.
						string urlOfLocalCopy = localPath.Substring(provider.LocalDirectory.Length + 1);
						DocumentInfo localCopyInfo = provider.GetLocalCopyInfo(urlOfLocalCopy);
						// A null result passes the search on to the next provider whose directory
						// also matches.
						if (localCopyInfo != null)
						{
							return localCopyInfo;
						}
					}
					catch (System.Exception e)
					{
						DocumentManager.RaiseError(new ExceptionEventArgs(e));
					}
				}
			}
			return null;
		}
		public static LocalCopyStatus GetLocalCopyStatus(DocumentInfo docInfo)
		{
			return docInfo.Provider.GetLocalCopyStatus(docInfo);
		}
		public static LocalCopyStatus GetLocalCopyStatus(string localPath)
		{
			DocumentInfo localCopyInfo = DocumentManager.GetLocalCopyInfo(localPath);
			if (localCopyInfo == null)
			{
				// A path no provider knows is reported as RemoteDocumentNotFound instead of null.
				return LocalCopyStatus.RemoteDocumentNotFound;
			}
			return DocumentManager.GetLocalCopyStatus(localCopyInfo);
		}

		/// <summary>
		/// Tries to apply a universal pathname substitution for the given pathname
		/// or URL.
		/// </summary>
		/// <param name="originalUrl">Original URL.</param>
		/// <returns>Substituted URL, or empty string if no substition was
		/// performed.</returns>
		public static string FindSubstitution(string originalUrl)
		{
			// The longest Url is tried first, so a deeper folder wins over its parent when both
			// are prefixes.
			foreach (UrlSubstitution substitution in 
				from s in DocumentManager.UrlSubstitutions
				where !string.IsNullOrEmpty(s.Url)
				orderby s.Url.Length descending
				select s)
			{
				if (originalUrl.StartsWith(substitution.Url, System.StringComparison.InvariantCultureIgnoreCase))
				{
					// Keeps the rest of the path, case as given; for example, with Url C:\Apps and
					// Id %X%, C:\Apps\a.rslib becomes %X%\a.rslib.
					return substitution.Id + originalUrl.Substring(substitution.Url.Length);
				}
			}
			// An empty string, not null, means that no substitution applied.
			return string.Empty;
		}
		/// <summary>
		/// Tries to un-apply a universal pathname substitution for the given
		/// pathname or URL.
		/// </summary>
		/// <param name="urlWithSubstitution">URL with substitution applied.
		/// </param>
		/// <returns>Substituted URL, or empty string if no un-substition was
		/// performed.</returns>
		public static string FindReverseSubstitution(string urlWithSubstitution)
		{
			foreach (UrlSubstitution substitution in 
				from s in DocumentManager.UrlSubstitutions
				where !string.IsNullOrEmpty(s.Url)
				select s)
			{
				// Placeholder match is ordinal and case-sensitive, unlike the forward match, and
				// uses list order rather than length.
				if (urlWithSubstitution.StartsWith(substitution.Id))
				{
					return substitution.Url + urlWithSubstitution.Substring(substitution.Id.Length);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Notify event subscribers of document activation.
		/// </summary>
		/// <remarks>
		/// This method notifies document provides of document activation.
		/// It is called by the document manager directly, but must be called
		/// when, in the client code, a document is opened.
		/// </remarks>
		public static void RaiseDocumentActivated(DocumentActivatedEventArgs eventArgs)
		{
			if (DocumentManager.DocumentActivated != null)
			{
				try
				{
				    // Handlers run synchronously on the caller's thread, so a handler's
				    // CancelActivation is set before this call returns.
				    DocumentManager.DocumentActivated(null, eventArgs);
				}
				catch (System.Exception e)
				{
					DocumentManager.RaiseError(new ExceptionEventArgs(e));
				}
			}
		}

		/// <summary>
		/// This event is raised when a document is activated from the Document
		/// Browser. The default behavior is to let the open document handler
		/// in the Application class handle the document, that is, calling
		/// <see cref="Application.Open(string)"/> with the downloaded file path.
		/// This event is raised just before the default behavior is invoked.
		/// </summary>
		public static event System.EventHandler<DocumentActivatedEventArgs> DocumentActivated;
		/// <summary>
		/// Event raised when a document provider finds a document matching
		/// given search query parameters.
		/// </summary>
		/// <remarks>
		/// When a search query has been started using the BeginSearch
		/// method, this event is raised whenever a document matching the
		/// query is found, in the context of the calling thread of the
		/// BeginSearch.
		/// Subscribe to and process this event in your application to find
		/// documents in an asynchrnous way.
		/// </remarks>
		public static event System.EventHandler<DocumentEventArgs> DocumentResult;
		/// <summary>
		/// Event raised when a document provider finds a folder matching
		/// given search query parameters.
		/// </summary>
		/// <remarks>
		/// When a browse request has been started using the BeginBrowse
		/// method, this event is raised whenever a folder is found, in
		/// the context of the calling thread of the BeginBrowse.
		/// Subscribe to and process this event in your application to find
		/// documents in an asynchrnous way.
		/// </remarks>
		public static event System.EventHandler<FolderEventArgs> FolderResult;
		/// <summary>
		/// Event raised to report an error condition.
		/// </summary>
		/// <remarks>
		/// This event is raised by the DocumentManager to report errors
		/// from the document manager and the document providers.
		/// </remarks>
		public static event System.EventHandler<ExceptionEventArgs> Error;
		/// <summary>
		/// Event raised to report a folder and the progress in scanning a
		/// directory.
		/// </summary>
		/// <remarks>
		/// This event is raised by the DocumentManager to inform subscribers
		/// about a new folder and the progress in scanning the current folder.
		/// </remarks>
		public static event System.EventHandler<FolderEventArgs> Progress;
		/// <summary>
		/// Raised once per search after all providers ran or it was aborted, carrying the spec's
		/// tag; not raised if shutdown interrupts the loop.
		/// </summary>
		public static event System.EventHandler<ResultEventArgs> SearchComplete;
		/// <summary>
		/// Raised once per browse after the provider returns, carrying the spec's tag.
		/// </summary>
		public static event System.EventHandler<ResultEventArgs> BrowseComplete;

		/// <summary>
		/// Thread entry point that invokes the search query.
		/// </summary>
		/// <remarks>
		/// This method calls Search for all document providers, if the provider pass
		/// the search through, or if the provider is null, if the provider accepts
		/// results from an unknown provider.
		/// </remarks>
		/// <param name="arg">Contains SearchSpec</param>
		private static void ThreadSearch(object arg)
		{
			SearchSpec searchSpec = (SearchSpec)arg;
			// Locking the collection serializes all searches and browses, so only one runs at a
			// time.
			lock (DocumentManager.Providers)
			{
				foreach (DocumentProvider provider in DocumentManager.Providers)
				{
					// Shutdown returns without SearchComplete, while Abort breaks out and still
					// raises it.
					if (DocumentManager._shutdown)
					{
						return;
					}
					if (searchSpec.Abort)
					{
						break;
					}
					// A spec with a provider targets only that one; a null provider searches every
					// included, available provider.
					if (provider.Available && (provider == searchSpec.Provider || (searchSpec.Provider == null && provider.IncludeInSearch)))
					{
						// Handlers are attached only for this search so that results are relayed
						// only while this provider runs.
						provider.DocumentResult += new System.EventHandler<DocumentEventArgs>(DocumentManager.provider_DocumentResult);
						provider.Error += new System.EventHandler<ExceptionEventArgs>(DocumentManager.provider_Error);
						provider.Progress += new System.EventHandler<FolderEventArgs>(DocumentManager.provider_Progress);
						try
						{
							provider.Search(searchSpec);
						}
						catch (System.Exception e)
						{
							// A provider that throws is logged and the search goes on with the
							// next provider.
							ApplicationLogger.LogException(e, false);
						}
						// Detaching here, after the catch, keeps handlers from adding up across
						// searches.
						provider.DocumentResult -= new System.EventHandler<DocumentEventArgs>(DocumentManager.provider_DocumentResult);
						provider.Error -= new System.EventHandler<ExceptionEventArgs>(DocumentManager.provider_Error);
						provider.Progress -= new System.EventHandler<FolderEventArgs>(DocumentManager.provider_Progress);
					}
				}
			}
			DocumentManager.RaiseComplete(DocumentManager.SearchComplete, searchSpec.Tag);
		}

		/// <summary>
		/// Thread entry point that invokes the browse specification.
		/// </summary>
		/// <remarks>
		/// This method calls Browse for the document provider set in the
		/// BrowseSpec object.
		/// </remarks>
		/// <param name="arg">Contains BrowseSpec</param>
		private static void ThreadBrowse(object arg)
		{
			BrowseSpec browseSpec = (BrowseSpec)arg;
			lock (DocumentManager.Providers)
			{
				// Browse needs a provider in the spec; a null one, like a provider that throws, is
				// logged as in a search, and BrowseComplete is still raised.
				DocumentProvider provider = browseSpec.Provider;
				try
				{
					provider.FolderResult += new System.EventHandler<FolderEventArgs>(DocumentManager.provider_FolderResult);
					provider.DocumentResult += new System.EventHandler<DocumentEventArgs>(DocumentManager.provider_DocumentResult);
					provider.Error += new System.EventHandler<ExceptionEventArgs>(DocumentManager.provider_Error);

					provider.Browse(browseSpec);
				}
				catch (System.Exception e)
				{
					ApplicationLogger.LogException(e, false);
				}
				if (provider != null)
				{
					provider.FolderResult -= new System.EventHandler<FolderEventArgs>(DocumentManager.provider_FolderResult);
					provider.DocumentResult -= new System.EventHandler<DocumentEventArgs>(DocumentManager.provider_DocumentResult);
					provider.Error -= new System.EventHandler<ExceptionEventArgs>(DocumentManager.provider_Error);
				}
			}
			DocumentManager.RaiseComplete(DocumentManager.BrowseComplete, browseSpec.Tag);
		}

		/// <summary>
		/// Handles a DocumentResult event from a document provider and
		/// propagates it to event subscribers.
		/// </summary>
		private static void provider_DocumentResult(object sender, DocumentEventArgs e)
		{
			DocumentManager.RaiseDocumentResult(e);
		}

		/// <summary>
		/// Propagates a DocumentResult event to event subscribers, in the right
		/// thread context.
		/// </summary>
		private static void RaiseDocumentResult(DocumentEventArgs e)
		{
			if (DocumentManager._shutdown)
			{
				return;
			}
			// The event is read once, so a handler removed meanwhile cannot leave it null below.
			System.EventHandler<DocumentEventArgs> eh = DocumentManager.DocumentResult;
			if (eh == null)
			{
				return;
			}
			ISynchronizeInvoke synchronizeInvoke = RobotStudioAPI.SynchronizeInvoke;
			if (synchronizeInvoke != null && synchronizeInvoke.InvokeRequired)
			{
				// Each handler is invoked on the user-interface thread one at a time, so one
				// failing handler stops the rest.
				System.Delegate[] invocationList = eh.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					System.EventHandler<DocumentEventArgs> handler = (System.EventHandler<DocumentEventArgs>)invocationList[i];
					// Invoke blocks the provider's thread until the handler returns, which keeps
					// results in order.
					synchronizeInvoke.Invoke(handler, new object[]
					{
						null,
						e
					});
				}
				return;
			}
			// Already on the user-interface thread, or with no synchronizer, handlers run
			// directly.
			eh(null, e);
		}

		/// <summary>
		/// Handles a FolderResult event from a document provider and
		/// propagates it to event subscribers.
		/// </summary>
		private static void provider_FolderResult(object sender, FolderEventArgs e)
		{
			DocumentManager.RaiseFolderResult(e);
		}

		/// <summary>
		/// Propagates a FolderResult event to event subscribers, in the right
		/// thread context.
		/// </summary>
		private static void RaiseFolderResult(FolderEventArgs e)
		{
			if (DocumentManager._shutdown)
			{
				return;
			}
			System.EventHandler<FolderEventArgs> eh = DocumentManager.FolderResult;
			if (eh == null)
			{
				return;
			}
			ISynchronizeInvoke synchronizeInvoke = RobotStudioAPI.SynchronizeInvoke;
			if (synchronizeInvoke != null && synchronizeInvoke.InvokeRequired)
			{
				System.Delegate[] invocationList = eh.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					System.EventHandler<FolderEventArgs> handler = (System.EventHandler<FolderEventArgs>)invocationList[i];
					synchronizeInvoke.Invoke(handler, new object[]
					{
						null,
						e
					});
				}
				return;
			}
			eh(null, e);
		}

		/// <summary>
		/// Handles an Error event from a document provider and
		/// propagates it to event subscribers.
		/// </summary>
		private static void provider_Error(object sender, ExceptionEventArgs e)
		{
			DocumentManager.RaiseError(e);
		}

		/// <summary>
		/// Propagates an Error event to event subscribers, in the right
		/// thread context.
		/// </summary>
		internal static void RaiseError(ExceptionEventArgs e)
		{
			if (DocumentManager._shutdown)
			{
				return;
			}
			System.EventHandler<ExceptionEventArgs> eh = DocumentManager.Error;
			if (eh == null)
			{
				return;
			}
			ISynchronizeInvoke synchronizeInvoke = RobotStudioAPI.SynchronizeInvoke;
			if (synchronizeInvoke != null && synchronizeInvoke.InvokeRequired)
			{
				System.Delegate[] invocationList = eh.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					System.EventHandler<ExceptionEventArgs> handler = (System.EventHandler<ExceptionEventArgs>)invocationList[i];
					// BeginInvoke does not wait, so a provider reporting errors does not block on
					// the user-interface thread.
					synchronizeInvoke.BeginInvoke(handler, new object[]
					{
						null,
						e
					});
				}
				return;
			}
			eh(null, e);
		}

		/// <summary>
		/// Handles a Progress event from a document provider and
		/// propagates it to event subscribers.
		/// </summary>
		private static void provider_Progress(object sender, FolderEventArgs e)
		{
			DocumentManager.RaiseProgress(e);
		}

		/// <summary>
		/// Propagates a Progress event to event subscribers, in the right
		/// thread context.
		/// </summary>
		private static void RaiseProgress(FolderEventArgs e)
		{
			// There is no shutdown check here, unlike the other Raise methods, so progress can
			// still arrive during shutdown.
			System.EventHandler<FolderEventArgs> eh = DocumentManager.Progress;
			if (eh == null)
			{
				return;
			}
			ISynchronizeInvoke synchronizeInvoke = RobotStudioAPI.SynchronizeInvoke;
			if (synchronizeInvoke != null && synchronizeInvoke.InvokeRequired)
			{
				System.Delegate[] invocationList = eh.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					System.EventHandler<FolderEventArgs> handler = (System.EventHandler<FolderEventArgs>)invocationList[i];
					// Posted without waiting, so progress may reach the user-interface thread
					// after later results.
					synchronizeInvoke.BeginInvoke(handler, new object[]
					{
						null,
						e
					});
				}
				return;
			}
			eh(null, e);
		}

		/// <summary>
		/// Propagates an event to event subscribers, in the right
		/// thread context.
		/// </summary>
		private static void RaiseComplete(System.EventHandler<ResultEventArgs> eh, object tag)
		{
			if (eh == null)
			{
				return;
			}
			// One args object is shared by all handlers.
			ResultEventArgs e = new ResultEventArgs(tag);
			ISynchronizeInvoke synchronizeInvoke = RobotStudioAPI.SynchronizeInvoke;
			if (synchronizeInvoke != null && synchronizeInvoke.InvokeRequired)
			{
				System.Delegate[] invocationList = eh.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					System.EventHandler<ResultEventArgs> handler = (System.EventHandler<ResultEventArgs>)invocationList[i];
					// Completion is posted, so it can arrive after results that were delivered
					// with Invoke.
					synchronizeInvoke.BeginInvoke(handler, new object[]
					{
						null,
						e
					});
				}
				return;
			}
			eh(null, e);
		}
	}
}
