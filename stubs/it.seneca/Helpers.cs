// Stand-in for the maker's it.seneca.helpers: the user's folders and an assembly's version.
using System;
using System.Reflection;

namespace it.seneca.helpers
{
    public enum WorkspaceDirectory
    {
        RootDocument,
        Desktop
    }

    public static class HelperWorkspace
    {
        public static string Folder(WorkspaceDirectory directory)
        {
            return Environment.GetFolderPath(directory == WorkspaceDirectory.Desktop
                ? Environment.SpecialFolder.DesktopDirectory
                : Environment.SpecialFolder.MyDocuments);
        }

        public static string Version(Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }
    }
}
