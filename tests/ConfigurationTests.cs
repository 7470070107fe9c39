/*
 * Checks how DocumentManager saves and loads its provider configuration and how it resolves URL
 * substitutions. Tests that call Initialize or Shutdown run their body in a fresh AppDomain
 * through InNewDomain. They pass a string in through the "argument" slot and get a newline-joined
 * string back through "result". ConfigPath gives the per-user DocumentProviders.xml that those
 * runs share. Describe flattens a provider into one pipe-joined line, so whole configurations can
 * be compared as strings across domains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Internal;
using Xunit;

namespace DRAVEVIO.Robotics.RobotStudio.Documents.Tests
{
  public class ConfigurationTests
  {
    // Initialize and Shutdown run in an AppDomain of their own, as in a new process: Shutdown stops
    // DocumentManager's events for the rest of its domain. The callbacks there must not touch
    // TestSupport, whose static constructor would move the per-user folder.
    [Fact]
    public void InitializeLoadsTheSavedProvidersAndOneProviderPerInstalledStationLibrary()
    {
      // A unique package name keeps this package's folder apart from any other installed package
      // and from other runs.
      string package = "Package " + Guid.NewGuid().ToString("N");
      // Builds Packages/<package>/StationLibraries under the data directory, the layout
      // ExtensionManager scans for station library components.
      string libraries = Path.Combine(RobotStudioAPI.DataDirectory, "Packages", package, "StationLibraries");
      Directory.CreateDirectory(libraries);
      FileSystemDocumentProvider saved = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Saved", "*.rslib");
      // Writes the saved provider into the per-user file, so the new domain's Initialize has
      // something to load.
      DocumentManager.ExportProviders(ConfigPath(), new[] { saved });
      try
      {
        // InitializeAndDescribe ignores the argument; each returned line describes one provider
        // after Initialize.
        string[] providers = InNewDomain(InitializeAndDescribe, string.Empty).Split('\n');

        Assert.Contains(Describe(saved), providers);
        // The expected installed provider: its URL is the library folder and its display name the
        // package name. Its filter is *.rslib, its style Flat and its menu MenuComponents. It is
        // included in search, not locked, not a package source and not persistent, with no local
        // directory. The random Id is left out, which is why the match below uses EndsWith.
        string installed = string.Join("|", "FileSystemDocumentProvider", libraries, package, "*.rslib", "Flat", "MenuComponents", "True", "False", "False", "False", "");
        // Single checks that the one installed library gives exactly one provider.
        Assert.Single(providers, p => p.EndsWith("|" + installed));
      }
      finally
      {
        // Deletes the whole package folder so later runs of Initialize do not find it.
        Directory.Delete(Path.Combine(RobotStudioAPI.DataDirectory, "Packages", package), true);
        File.Delete(ConfigPath());
      }
    }

    [Fact]
    public void ShutdownSavesThePersistentProvidersForTheNextInitialize()
    {
      string folder = TestSupport.NewFolder();
      string local = TestSupport.NewFolder();
      // Called only to create the per-user folder before either domain runs.
      ConfigPath();
      try
      {
        // Both folders travel as one '|'-joined argument. Line one of the result is the provider
        // count after Shutdown; line two describes the kept provider.
        string[] shutdown = InNewDomain(AddProvidersAndShutdown, folder + "|" + local).Split('\n');
        string[] providers = InNewDomain(InitializeAndDescribe, string.Empty).Split('\n');

        // Shutdown is expected to leave DocumentManager.Providers empty.
        Assert.Equal("0", shutdown[0]);
        Assert.Contains(shutdown[1], providers);
        // LocalDirectory is the last field of a description, so this checks that the local folder
        // was saved too.
        Assert.EndsWith("|" + local, shutdown[1]);
        // The non-persistent provider must not have been written out by Shutdown.
        Assert.DoesNotContain(providers, p => p.Contains("|Transient|"));
      }
      finally
      {
        File.Delete(ConfigPath());
      }
    }

    [Fact]
    public void ExportedProvidersLoadBackWithTheirSettings()
    {
      string file = Path.Combine(TestSupport.NewFolder(), "providers.xml");
      FileSystemDocumentProvider folder = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Folder", "*.rslib")
      {
        LocalDirectory = TestSupport.NewFolder(), GalleryStyle = GalleryStyle.Menu, GalleryMenu = "MenuA", Locked = true, IsPackageInstallSource = true
      };
      RobotAppsDocumentProvider online = new RobotAppsDocumentProvider(Guid.NewGuid().ToString(), "http://127.0.0.1:8765/catalogue", "Online", "*.rslib;*.rsstn")
      {
        GalleryStyle = GalleryStyle.Flat, GalleryMenu = "MenuB", Locked = true, IncludeInSearch = false
      };

      DocumentManager.ExportProviders(file, new DocumentProvider[] { folder, online });
      List<DocumentProvider> loaded = DocumentManager.LoadProviders(file).ToList();

      Assert.Equal(2, loaded.Count);
      // Every setting Describe covers, Id included, survives ExportProviders and LoadProviders,
      // and the providers come back in the order given.
      Assert.Equal(Describe(folder), Describe(loaded[0]));
      // The online provider keeps the download folder of its own Id.
      Assert.IsType<RobotAppsDocumentProvider>(loaded[1]);
      Assert.Equal(WithoutLocalDirectory(online), WithoutLocalDirectory(loaded[1]));
    }

    [Theory]
    [InlineData("<Providers xmlns='urn:other' />")]
    [InlineData("<DocumentProviders><DocumentProvider id='no type' /></DocumentProviders>")]
    public void AFileThatIsNoProviderConfigurationIsReportedAndYieldsNoProviders(string xml)
    {
      string file = Path.Combine(TestSupport.NewFolder(), "providers.xml");
      File.WriteAllText(file, xml);

      List<DocumentProvider> loaded = null;
      // The list returned by ErrorsDuring holds what was reported while the file loaded; each
      // malformed file must give exactly one.
      List<Exception> errors = TestSupport.ErrorsDuring(() => loaded = DocumentManager.LoadProviders(file).ToList());

      Assert.Empty(loaded);
      Assert.Single(errors);
    }

    [Fact]
    public void AnUnknownTypeIsSkippedAndABrokenConfigurationIsReportedWhileTheOthersLoad()
    {
      string file = Path.Combine(TestSupport.NewFolder(), "providers.xml");
      FileSystemDocumentProvider broken = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Broken", "*.rslib");
      FileSystemDocumentProvider good = new FileSystemDocumentProvider(TestSupport.NewFolder(), "Good", "*.rslib");
      DocumentManager.ExportProviders(file, new[] { broken, good });
      XmlDocument xml = new XmlDocument();
      xml.Load(file);
      // The broken entry is the first child because the providers were exported in the order
      // broken, good.
      XmlElement brokenElement = (XmlElement)xml.DocumentElement.FirstChild;
      // Removing GalleryStyle leaves that entry's configuration incomplete, so it must fail to
      // load.
      brokenElement.RemoveChild(brokenElement["GalleryStyle"]);
      XmlElement unknown = xml.CreateElement("DocumentProvider");
      unknown.SetAttribute("type", "No.Such.Provider, NoSuchAssembly");
      // The unknown type goes first; since only one error is expected, it must be skipped without
      // a report while the broken entry is reported.
      xml.DocumentElement.PrependChild(unknown);
      xml.Save(file);

      List<DocumentProvider> loaded = null;
      List<Exception> errors = TestSupport.ErrorsDuring(() => loaded = DocumentManager.LoadProviders(file).ToList());

      Assert.Equal(new[] { Describe(good) }, loaded.Select(Describe));
      Assert.Single(errors);
    }

    [Fact]
    public void FindSubstitutionTakesTheLongestMatchingUrlAndFindReverseSubstitutionUndoesIt()
    {
      // One URL is a prefix of the other. lib is added first, so matching arms shows that the
      // longest match wins, not the first.
      UrlSubstitution arms = new UrlSubstitution("%ARMS%", "/data/lib/arms", "Arms");
      UrlSubstitution lib = new UrlSubstitution("%LIB%", "/data/lib", "Library");
      DocumentManager.UrlSubstitutions.Add(lib);
      DocumentManager.UrlSubstitutions.Add(arms);
      try
      {
        // The match ignores case, while the rest of the path keeps the case it was given in.
        Assert.Equal("%ARMS%/IRB/a.rslib", DocumentManager.FindSubstitution("/DATA/Lib/arms/IRB/a.rslib"));
        Assert.Equal("%LIB%/b.rslib", DocumentManager.FindSubstitution("/data/lib/b.rslib"));
        // With no matching URL the result is an empty string, not the input.
        Assert.Equal(string.Empty, DocumentManager.FindSubstitution("/other/c.rslib"));
        Assert.Equal("/data/lib/arms/IRB/a.rslib", DocumentManager.FindReverseSubstitution("%ARMS%/IRB/a.rslib"));
        Assert.Equal(string.Empty, DocumentManager.FindReverseSubstitution("/other/c.rslib"));
      }
      finally
      {
        // UrlSubstitutions is shared static state, so both entries are removed even if an
        // assertion fails.
        DocumentManager.UrlSubstitutions.Remove(arms);
        DocumentManager.UrlSubstitutions.Remove(lib);
      }
    }

    [Fact]
    public void AProviderSavedUnderASubstitutionPointFollowsItWhenThePointMoves()
    {
      string root = TestSupport.NewFolder();
      string point = root;
      // The target is read through a delegate, so reassigning point moves the substitution without
      // replacing it.
      UrlSubstitution gallery = new UrlSubstitution("%GALLERY%", () => point, "Gallery");
      DocumentManager.UrlSubstitutions.Add(gallery);
      try
      {
        FileSystemDocumentProvider provider = new FileSystemDocumentProvider(Path.Combine(root, "lib"), "Library", "*.rslib");
        provider.LocalDirectory = Path.Combine(root, "local");
        XmlDocument xml = new XmlDocument();
        XmlElement element = xml.CreateElement("DocumentProvider");
        xml.AppendChild(element);
        provider.SaveConfiguration(element);
        // Moving the point after saving shows that loading resolves the substituted form rather
        // than the saved absolute path.
        point = TestSupport.NewFolder();
        FileSystemDocumentProvider loaded = new FileSystemDocumentProvider();
        loaded.LoadConfiguration(element);

        // The saved Url replaces the root with its key and keeps the platform's separator;
        // AbsoluteUrl keeps the original path.
        Assert.Equal("%GALLERY%" + Path.DirectorySeparatorChar + "lib", element["Url"].InnerText);
        Assert.Equal(provider.Url, element["AbsoluteUrl"].InnerText);
        Assert.Equal(Path.Combine(point, "lib"), loaded.Url);
        Assert.Equal(Path.Combine(point, "local"), loaded.LocalDirectory);
      }
      finally
      {
        DocumentManager.UrlSubstitutions.Remove(gallery);
      }
    }

    /// <summary>
    /// Drops the last pipe-separated field, LocalDirectory; "a|b|c" becomes "a|b".
    /// </summary>
    private static string WithoutLocalDirectory(DocumentProvider provider)
    {
      string description = Describe(provider);
      return description.Substring(0, description.LastIndexOf('|'));
    }

    /// <summary>
    /// Runs in the new domain. It adds a locked, menu-style provider and a non-persistent one,
    /// shuts down, then reports the remaining count and the kept provider's description.
    /// </summary>
    private static void AddProvidersAndShutdown()
    {
      string[] folders = ((string)AppDomain.CurrentDomain.GetData("argument")).Split('|');
      DocumentManager.Initialize();
      FileSystemDocumentProvider kept = new FileSystemDocumentProvider(folders[0], "Kept", "*.rslib;*.rsstn")
      {
        LocalDirectory = folders[1], GalleryStyle = GalleryStyle.Menu, GalleryMenu = "MenuKept", Locked = true, IsPackageInstallSource = true
      };
      DocumentManager.Providers.Add(kept);
      DocumentManager.Providers.Add(new FileSystemDocumentProvider(folders[0], "Transient", "*.rslib") { Persistent = false });
      DocumentManager.Shutdown();
      // Providers is read after Shutdown, so the count shows what Shutdown leaves in the
      // collection.
      AppDomain.CurrentDomain.SetData("result", DocumentManager.Providers.Count + "\n" + Describe(kept));
    }

    private static void InitializeAndDescribe()
    {
      DocumentManager.Initialize();
      AppDomain.CurrentDomain.SetData("result", string.Join("\n", DocumentManager.Providers.Select(Describe)));
    }

    /// <summary>
    /// The new domain reuses the current setup information, so it resolves the same assemblies. The
    /// domain is unloaded even if the callback throws; a callback that sets no result yields null.
    /// </summary>
    private static string InNewDomain(CrossAppDomainDelegate callback, string argument)
    {
      AppDomain domain = AppDomain.CreateDomain("run", null, AppDomain.CurrentDomain.SetupInformation);
      try
      {
        domain.SetData("argument", argument);
        domain.DoCallBack(callback);
        return (string)domain.GetData("result");
      }
      finally
      {
        AppDomain.Unload(domain);
      }
    }

    private static string ConfigPath()
    {
      // Creates the folder when absent, so callers can write or delete the file without a
      // missing-directory error.
      string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVEVIO Industrial IT", "Robotics IT", "RobotStudio");
      Directory.CreateDirectory(folder);
      return Path.Combine(folder, "DocumentProviders.xml");
    }

    private static string Describe(DocumentProvider provider)
    {
      FileSystemDocumentProvider folder = provider as FileSystemDocumentProvider;
      // The fields are in a fixed order, with LocalDirectory last. IsPackageInstallSource is read
      // only from folder providers and is False for the others.
      return string.Join("|", provider.Id, provider.GetType().Name, provider.Url, provider.DisplayName, provider.Filter, provider.GalleryStyle,
        provider.GalleryMenu, provider.IncludeInSearch, provider.Locked, folder != null && folder.IsPackageInstallSource, provider.Persistent, provider.LocalDirectory);
    }
  }
}
