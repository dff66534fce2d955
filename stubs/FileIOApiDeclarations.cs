// Stand-in for the Windows HID API (kernel32 file calls) and the controller behind it; no Windows here.

namespace HID_Test_Application
{
    /// <summary>
    /// Opens and closes handles to the plugged stand-in controllers by their device paths.
    /// </summary>
    public class FileIOApiDeclarations
    {
        public const int GENERIC_READ = unchecked((int)0x80000000);
        public const int GENERIC_WRITE = 0x40000000;
        public const int FILE_SHARE_READ = 0x00000001;
        public const int FILE_SHARE_WRITE = 0x00000002;
        public const int OPEN_EXISTING = 3;
        public const int FILE_FLAG_OVERLAPPED = 0x40000000;
        public const int INVALID_HANDLE_VALUE = -1;

        public struct SECURITY_ATTRIBUTES
        {
        }

        /// <summary>
        /// Gives a new handle to the plugged controller at path, else INVALID_HANDLE_VALUE.
        /// </summary>
        public static int CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, ref SECURITY_ATTRIBUTES lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile)
        {
            return UniControl.Open(lpFileName);
        }

        public static bool CloseHandle(int hObject)
        {
            return UniControl.Close(hObject);
        }
    }
}
