using System.Globalization;
using System.Resources;

namespace RobotStudio.Resources
{
  /// <summary>
  /// Reads the localizable strings of Strings.resx.
  /// </summary>
  internal static class Strings
  {
    private static readonly ResourceManager _resourceManager = new ResourceManager("RobotStudio.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// Gets the marker of a provider that is not available.
    /// </summary>
    internal static string Unavailable
    {
      get { return _resourceManager.GetString("Unavailable", CultureInfo.CurrentUICulture); }
    }
  }
}
