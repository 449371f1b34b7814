// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which these machines do not
// have. CreateShortcut gives a shortcut whose Save writes its fields to the .lnk path as plain text,
// and throws COMException when the file can't be written, as the COM object does.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    public class IWshShell_ClassClass
    {
        public object CreateShortcut(string PathLink)
        {
            return new IWshShortcut_Class { FullName = PathLink };
        }
    }

    public class IWshShortcut_Class
    {
        public string FullName;
        public string Description;
        public string WorkingDirectory;
        public string TargetPath;
        public string IconLocation;

        public void Save()
        {
            try
            {
                File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation, "Description=" + Description });
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }
    }
}
