using System.Collections.Generic;
using System.IO;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Internal.ExtensionManagement
{
  /// <summary>
  /// The kinds of component an installed package holds.
  /// </summary>
  public enum PackageComponentType
  {
    StationLibraries
  }

  /// <summary>
  /// An installed package.
  /// </summary>
  public sealed class Package
  {
    internal Package(string title)
    {
      Title = title;
    }

    public string Title { get; private set; }
  }

  /// <summary>
  /// A component of an installed package: a folder of the package.
  /// </summary>
  public sealed class PackageComponent
  {
    internal PackageComponent(Package package, string fullPath)
    {
      Package = package;
      FullPath = fullPath;
      Name = Path.GetFileName(fullPath);
    }

    public Package Package { get; private set; }

    public string FullPath { get; private set; }

    public string Name { get; private set; }
  }

  /// <summary>
  /// Knows the installed packages: each folder under the Packages folder of the data directory is
  /// a package titled by its name, and each of its subfolders named after a component type is a
  /// component of that type.
  /// </summary>
  public sealed class ExtensionManager
  {
    private static readonly ExtensionManager _instance = new ExtensionManager();

    private ExtensionManager()
    {
    }

    public static ExtensionManager Instance
    {
      get { return _instance; }
    }

    public IEnumerable<PackageComponent> GetComponentsByType(PackageComponentType type)
    {
      List<PackageComponent> components = new List<PackageComponent>();
      string packages = Path.Combine(RobotStudioAPI.DataDirectory, "Packages");
      if (Directory.Exists(packages))
      {
        foreach (string packageDirectory in Directory.GetDirectories(packages))
        {
          string componentDirectory = Path.Combine(packageDirectory, type.ToString());
          if (Directory.Exists(componentDirectory))
          {
            components.Add(new PackageComponent(new Package(Path.GetFileName(packageDirectory)), componentDirectory));
          }
        }
      }
      return components;
    }
  }
}
