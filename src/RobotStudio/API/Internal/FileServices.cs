namespace RobotStudio.API.Internal
{
  /// <summary>
  /// File system helpers of the application.
  /// </summary>
  public static class FileServices
  {
    /// <summary>
    /// Returns true for a UNC path, such as \\server\share\lib.
    /// </summary>
    public static bool IsNetworkPath(string path)
    {
      return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\");
    }
  }
}
