/*
 * Wraps Win32 calls for two jobs: reading Unicode text from the clipboard and showing the standard
 * open-file dialog for an image. Both check Supported first; on other systems the clipboard read
 * returns an empty string and the dialog returns null. OpenFileName is a class passed [In, Out],
 * so the native call can write the chosen path back into its buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// Windows-only native file dialog and clipboard reading. On other
    /// systems these return nothing.
    /// </summary>
    internal static class FileDialog
    {
        /// <summary>
        /// Fields are marshalled in declaration order and must follow the native open-file
        /// structure layout. lStructSize tells the API which layout it is given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        // ReSharper disable InconsistentNaming
        private class OpenFileName
        {
            public int lStructSize = Marshal.SizeOf(typeof(OpenFileName));
            public IntPtr hwndOwner = IntPtr.Zero;
            public IntPtr hInstance = IntPtr.Zero;
            public string lpstrFilter;
            public string lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public string lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData = IntPtr.Zero;
            public IntPtr lpfnHook = IntPtr.Zero;
            public string lpTemplateName;
            public IntPtr pvReserved = IntPtr.Zero;
            public int dwReserved;
            public int FlagsEx;
        }
        // ReSharper restore InconsistentNaming

        private const int OFN_NOCHANGEDIR = 0x00000008;
        /// <summary>
        /// Together with FILEMUSTEXIST, the dialog only accepts an existing file; NOCHANGEDIR keeps
        /// the process working directory unchanged.
        /// </summary>
        private const int OFN_PATHMUSTEXIST = 0x00000800;
        private const int OFN_FILEMUSTEXIST = 0x00001000;
        private const int OFN_EXPLORER = 0x00080000;

        /// <summary>
        /// Returns false when the user cancels or the dialog fails.
        /// </summary>
        [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetOpenFileName([In, Out] OpenFileName ofn);

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll")]
        private static extern bool OpenClipboard(IntPtr owner);

        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardData(uint format);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr mem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr mem);

        /// <summary>
        /// Standard clipboard format ID for UTF-16 text.
        /// </summary>
        private const uint CF_UNICODETEXT = 13;

        public static bool Supported => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Every failure yields "": unsupported system, clipboard already open elsewhere, no text
        /// on it, lock failure or an exception. The early return comes before the try, so
        /// CloseClipboard runs only after a successful OpenClipboard.
        /// </summary>
        public static string ReadClipboard()
        {
            if (!Supported || !OpenClipboard(IntPtr.Zero))
            {
                return "";
            }

            try
            {
                IntPtr mem = GetClipboardData(CF_UNICODETEXT);
                if (mem == IntPtr.Zero)
                {
                    return "";
                }

                IntPtr ptr = GlobalLock(mem);
                if (ptr == IntPtr.Zero)
                {
                    return "";
                }

                try
                {
                    // Reads UTF-16 up to the terminating null; the handle belongs to the clipboard
                    // and is only unlocked, not freed.
                    return Marshal.PtrToStringUni(ptr) ?? "";
                }
                finally
                {
                    GlobalUnlock(mem);
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                CloseClipboard();
            }
        }

        public static string OpenImage()
        {
            if (!Supported)
            {
                return null;
            }

            // The filter is pairs of label and pattern separated by nulls and ended by a double
            // null. lpstrFile is a 1024-character buffer the API writes into, so nMaxFile must
            // equal its length.
            var ofn = new OpenFileName
            {
                hwndOwner = GetActiveWindow(),
                lpstrFilter = "Images (*.png, *.jpg, *.gif)\0*.png;*.jpg;*.jpeg;*.gif\0All files\0*.*\0\0",
                lpstrFile = new string('\0', 1024),
                nMaxFile = 1024,
                lpstrFileTitle = new string('\0', 256),
                nMaxFileTitle = 256,
                lpstrInitialDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                lpstrTitle = "Choose an image for your character",
                Flags = OFN_EXPLORER | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR,
            };

            try
            {
                // The chosen path is followed by padding nulls in the fixed buffer, which are
                // trimmed. A cancel gives null, and an exception is logged and gives null.
                return GetOpenFileName(ofn) ? ofn.lpstrFile.TrimEnd('\0') : null;
            }
            catch (System.Exception e)
            {
                Plugin.LogError($"File dialog failed: {e.Message}");
                return null;
            }
        }
    }
}
