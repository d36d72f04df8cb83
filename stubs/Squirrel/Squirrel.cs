// Stands in for Squirrel's UpdateManager and the Windows Script Host COM library
// (IWshRuntimeLibrary): a shortcut is saved as a small text file.
using System.IO;

namespace Squirrel
{
    // Only passed around as a parameter by the callers.
    public class UpdateManager { }
}

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string IconLocation { get; set; }
        string WorkingDirectory { get; set; }
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        // Returns object, as the COM call does; nothing is written until Save.
        public object CreateShortcut(string path) => new Shortcut(path);

        class Shortcut : IWshShortcut
        {
            readonly string _path;
            public Shortcut(string path) { _path = path; }
            public string IconLocation { get; set; }
            public string WorkingDirectory { get; set; }
            public string Description { get; set; }
            public string TargetPath { get; set; }

            public void Save() => File.WriteAllLines(_path, new[]
            {
                "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation, "Description=" + Description
            });
        }
    }
}
