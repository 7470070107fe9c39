/*
 * Wraps the Windows shell call SHGetFileInfo and caches, per file extension, the type name and
 * icon it reports. DocumentHelper asks the shell only on a cache miss and only for files that
 * exist. Results stay in static dictionaries for the rest of the process. The icon handle the
 * shell returns is copied into a Bitmap and then released with DestroyIcon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace RobotStudio.API.Internal
{
    internal class Win32
    {
        /// <summary>
        /// Flag values for SHGetFileInfo; with SHGFI_USEFILEATTRIBUTES the shell answers from the
        /// name and the given attributes without opening the file.
        /// </summary>
        public const uint SHGFI_USEFILEATTRIBUTES = 16;

        public const uint SHGFI_ICON = 256;

        /// <summary>
        /// Zero, so an icon request that does not add SHGFI_SMALLICON gets the large icon.
        /// </summary>
        public const uint SHGFI_LARGEICON = 0;
        public const uint SHGFI_SMALLICON = 1;

        public const uint SHGFI_TYPENAME = 1024;

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        public static extern int DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Must match the shell's SHFILEINFO layout: 260 is MAX_PATH and 80 is the fixed type-name
        /// buffer, both marshalled inline as strings.
        /// </summary>
        internal struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }
    }
    
    public static class DocumentHelper
    {
        /// <summary>
        /// Keyed by Extension with the default ordinal comparer, so ".RSLIB" and ".rslib" are
        /// cached separately.
        /// </summary>
        static Dictionary<string, Bitmap> _shellIcons = new Dictionary<string, Bitmap>();
        static Dictionary<string, string> _shellTypes = new Dictionary<string, string>();

        public static string GetShellTypeName(FileInfo fi)
        {
            var typeName = string.Empty;
            // On a cache miss for a missing file the out value is null, which the final ?? turns
            // into an empty string.
            if (!_shellTypes.TryGetValue(fi.Extension, out typeName) && fi.Exists)
            {
                uint dwFileAttributes = 0;
                Win32.SHFILEINFO shfileinfo = new Win32.SHFILEINFO();
                uint uFlags = Win32.SHGFI_USEFILEATTRIBUTES | Win32.SHGFI_TYPENAME;
                Win32.SHGetFileInfo(fi.FullName, dwFileAttributes, ref shfileinfo, (uint)Marshal.SizeOf(shfileinfo), uFlags);
                // An empty type name is not cached, so that extension queries the shell again on
                // the next call.
                if (!string.IsNullOrEmpty(shfileinfo.szTypeName))
                {
                    typeName = shfileinfo.szTypeName;
                    _shellTypes[fi.Extension] = typeName;
                }
            }
            return typeName ?? string.Empty;
        }
        
        public static Bitmap GetShellIcon(FileInfo fi)
        {
            Bitmap icon = null;
            if (!_shellIcons.TryGetValue(fi.Extension, out icon) && fi.Exists)
            {
                uint dwFileAttributes = 0;
                Win32.SHFILEINFO shfileinfo = new Win32.SHFILEINFO();
                uint uFlags = Win32.SHGFI_ICON | Win32.SHGFI_USEFILEATTRIBUTES;
                // Same call as for the type name, but with SHGFI_ICON and attributes 0.
                Win32.SHGetFileInfo(fi.FullName, dwFileAttributes, ref shfileinfo, (uint)Marshal.SizeOf(shfileinfo), uFlags);
                if (shfileinfo.hIcon != IntPtr.Zero)
                {
                    // The handle is released right after the Bitmap is made from it; the cached
                    // Bitmap is then shared by all callers, so disposing it affects later calls.
                    icon = Bitmap.FromHicon(shfileinfo.hIcon);
                    Win32.DestroyIcon(shfileinfo.hIcon);
                    _shellIcons[fi.Extension] = icon;
                }
            }
            return icon;
        }
    }
}
