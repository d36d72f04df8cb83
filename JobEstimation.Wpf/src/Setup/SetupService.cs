/*
 * Creates and removes a Start Menu shortcut to the application's executable, placed in a fixed
 * subfolder of the current user's Programs menu. The overloads that take a Version build the
 * shortcut path from the Start Menu folder, then pass it to the overloads that take a path, which
 * touch the file system. The shortcut is made through the Windows Script Host COM shortcut object,
 * and its target and working directory come from the folder of the running assembly.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using Squirrel;
using IWshRuntimeLibrary;

namespace JobEstimation.Wpf.Setup
{
    public static class SetupService
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(SetupService));

        /// <summary>
        /// The folder of the running assembly serves as the install folder; the executable path and
        /// the shortcut's working directory are both resolved against it.
        /// </summary>
        static string GetInstallPath()
        {
            return Path.GetDirectoryName((Assembly.GetExecutingAssembly().Location));
        }

        public static void CreateShortCut(Version v, UpdateManager mgr)
        {
            string path = GetInstallPath();

            // add to windows shortcut 
            var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            var programsDir = Path.Combine(startMenu, "Programs");
            programsDir = Path.Combine(programsDir, "Contoso Group");

            // The shortcut file is saved into this folder, so the folder must exist before Save
            // runs.
            if (!Directory.Exists(programsDir))
            {
                Directory.CreateDirectory(programsDir);
            }
            var shortcutPath = Path.Combine(programsDir, "JobEstimator.lnk");
            var targetPath = Path.Combine(path, "JobEstimation.Wpf.exe");
            // The ",0" suffix is the standard icon location form "path,index" and selects the
            // first icon embedded in the executable.
            var icon = targetPath + ",0";

            Log.Debug($"Creating shortcut at \"{shortcutPath}\" to \"{targetPath}\" starting in \"{path}\" with icon \"{icon}\"");
            CreateShortCut(shortcutPath, targetPath, path, icon);
        }

        public static void RemoveShortCut(Version v)
        {
            var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            var programsDir = Path.Combine(startMenu, "Programs", "Contoso Group");

            // Without the folder there is no shortcut to remove, and none is created.
            if (!Directory.Exists(programsDir))
            {
                return;
            }

            RemoveShortCut(Path.Combine(programsDir, "JobEstimator.lnk"));
        }

        /// <summary>
        /// The file is deleted only if it exists, so a call when no shortcut is present does
        /// nothing.
        /// </summary>
        public static void RemoveShortCut(string shortCutPath)
        {
            if (System.IO.File.Exists(shortCutPath))
            {
                System.IO.File.Delete(shortCutPath);
            }
        }

        public static void CreateShortCut(string shortcutPath, string executablePath, string startUpLocation, string iconPath)
        {
            var shell = new WshShell();
            // CreateShortcut only builds an in-memory shortcut object for the given path; nothing
            // is written to disk until Save is called below.
            var shortcut = shell.CreateShortcut(shortcutPath) as IWshShortcut; //from the com library

            shortcut.IconLocation = iconPath;
            shortcut.WorkingDirectory = startUpLocation;
            shortcut.Description = "Job Estimator";
            shortcut.TargetPath = executablePath;
            shortcut.Save();
        }
    }
}
