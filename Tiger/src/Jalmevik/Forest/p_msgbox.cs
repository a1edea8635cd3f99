/*
 * Shows or hides a progress message. When MessageBox.dll is in the application folder, it uses
 * that native library; otherwise it calls F.ShowWaitBox and F.HideWaitBox. zgFile is a plain
 * holder of file metadata fields.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Jalmevik.Forest
{
    public class u_infobox
    {
        /// <summary>
        /// File that the one-argument setinfo passes to OpenBox.
        /// </summary>
        public static String is_avifile = "res\\setup.avi";

        [DllImport("MessageBox.dll", EntryPoint = "OpenBox")]
        public static extern int OpenBox(string file, string msg);

        [DllImport("MessageBox.dll", EntryPoint = "DelBox")]
        public static extern int DelBox();

        public static int setinfo(String as_info)
        {
            return setinfo(is_avifile, as_info);
        }
        public static int setinfo(String as_file, String as_info)
        {
            // The DLL check runs on every call. In the fallback branch, the method returns 0
            // whatever setinfox does.
            if (!File.Exists(NoName.ApplicationPath + "\\MessageBox.dll"))
            {
                setinfox(as_info);
            }
            else
            {
                // Only an empty string closes the native box; unlike setinfox, null goes on to
                // OpenBox.
                if (as_info == string.Empty)
                {
                    return DelBox();
                }
                return OpenBox(as_file, as_info);
            }
            return 0;
        }

        public static Form wait_form = null;
        public static int setinfox(string as_info)
        {
            // Null or empty text hides the wait box; any other text shows it with "none" as the
            // second argument.
            if (as_info == null || as_info == String.Empty)
                F.HideWaitBox();
            else
                F.ShowWaitBox(as_info,"none");
            return 0;
        }
    }

    public class zgFile
    {
        public String Type = String.Empty;
        public String Fullname = String.Empty;
        public String path = String.Empty;
        public String FileName = String.Empty;
        public String Name = String.Empty;
        public String extension = String.Empty;
        public String WithoutExtension = String.Empty;
        /// <summary>
        /// Both timestamps default to when the object is constructed, not to any file's times.
        /// </summary>
        public DateTime moditime = DateTime.Now;
        public DateTime CreateTime = DateTime.Now;
        public long FileSize = 0;

        public string Version = "0";

        public string ParentPath = string.Empty;
    }
}
