// Small working replacement for Dravodor.TemplateLibrary.IO.TempFolder: the organisation's folder
// under the system's temporary folder.
using System.IO;

namespace Dravodor.TemplateLibrary.IO
{
    public static class TempFolder
    {
        /// <summary>
        /// Creates (when missing) and returns %TEMP%/org.
        /// </summary>
        public static string GetOrgTempFolder(string org)
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), org)).FullName;
        }

        /// <summary>
        /// Creates and returns %TEMP%/org/name.
        /// </summary>
        public static string CreateTempFolder(string org, string name)
        {
            return Directory.CreateDirectory(Path.Combine(GetOrgTempFolder(org), name)).FullName;
        }
    }
}
