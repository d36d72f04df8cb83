/*
 * Checks for, downloads and launches an MSI update described by a releases.json manifest that sits
 * under the configured update path, which is either an http(s) URL or a folder. GetUpdateInfo
 * reads and deserializes the manifest. CheckUpdateExists compares the manifest's version with the
 * entry assembly's version. InstallUpdate stages the named file in a ValneNex folder under the
 * system temp directory and starts msiexec with elevation. Cleanup removes that staging folder
 * recursively.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ValneNex.Core.Entities;
using ValneNex.Core.Helpers;
using Newtonsoft.Json;

namespace ValneNex.Core
{
    public class AppUpdater
    {
        public UpdateConfig Configuration { get; protected set; }

        public AppUpdater(UpdateConfig config)
        {
            Configuration = config;
        }

        /// <summary>
        /// InstallUpdate reads this before fetching the manifest, and fetches it when this is null.
        /// </summary>
        UpdateInfo _info = null;

        /// <summary>
        /// Check if there is a new update
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckUpdateExists()
        {
            var info = await GetUpdateInfo();
            if (info == null)
            {
                return false;
            }

            var currVersion = GetInstalledVersion();
            // Unspecified components count as lower than zero, so a manifest version "1.2" is not
            // newer than an installed 1.2.0.0. A malformed string throws here, and the exception
            // is not caught.
            Version newVersion = new Version(info.Version);

            if (newVersion > currVersion)
                return true;

            return false;
        }

        /// <summary>
        /// Retrieves the update info
        /// </summary>
        /// <returns></returns>
        public async Task<UpdateInfo> GetUpdateInfo()
        {
            // Any exception while reading or deserializing returns null. Callers treat null as no
            // update: CheckUpdateExists returns false and InstallUpdate returns false.
            try
            {
                if (Configuration.PathIsUrl)
                {
                    var updatePath = Configuration.UpdatePath;
                    if (!updatePath.EndsWith("/"))
                    {
                        updatePath += "/";
                    }

                    var releases = await HttpHelper.Get(updatePath + "releases.json");
                    var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(releases);
                    return updateInfo;
                }
                else
                {
                    var filePath = Path.Combine(Configuration.UpdatePath, "releases.json");
                    var releases = System.IO.File.ReadAllText(filePath);
                    var updateInfo = JsonConvert.DeserializeObject<UpdateInfo>(releases);
                    return updateInfo;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Retrieves the temp path used to store the update
        /// </summary>
        /// <returns></returns>
        private string GetTempPath()
        {
            // get the temporary folder
            var pathName = Path.GetTempPath();
            // Every staged installer lives under this folder, which Cleanup deletes.
            var newPath = Path.Combine(pathName, "ValneNex");

            return newPath;
        }

        /// <summary>
        /// removes all the temporary files created
        /// </summary>
        public void Cleanup()
        {
            var path = GetTempPath();
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Performs the update
        /// </summary>
        /// <returns></returns>
        public async Task<bool> InstallUpdate()
        {
            UpdateInfo info = _info;
            if (info == null)
                info = await GetUpdateInfo();
            if (info == null)
                return false;

            // create the tmp dir if not exists
            var tmpPath = GetTempPath();
            if (!Directory.Exists(tmpPath))
            {
                Directory.CreateDirectory(tmpPath);
            }

            // FileName comes from the manifest, so a rooted name or ".." segments could resolve
            // elsewhere. The check rejects any result outside the staging folder.
            var path = Path.Combine(GetTempPath(), info.FileName);
            if (!IsInsideFolder(tmpPath, path))
                return false;

            if (!await DownloadUpdate(info, path))
                return false;

            // run the installer
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "msiexec";
            // The quotes keep a temp path that contains spaces as a single argument.
            startInfo.Arguments = "/i \"" + path + "\"";
            startInfo.UseShellExecute = true;
            // With shell execution, "runas" asks for elevation. If the prompt is declined,
            // Process.Start throws, and that becomes false. A true result means only that the
            // installer started.
            startInfo.Verb = "runas";

            try
            {
                Process.Start(startInfo);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads just the new update file
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public async Task<bool> DownloadUpdate(UpdateInfo info, string path)
        {
            if (Configuration.PathIsUrl)
            {
                var updatePath = Configuration.UpdatePath;
                if (!updatePath.EndsWith("/"))
                {
                    updatePath += "/";
                }

                // The installer is fetched from the same base URL as the manifest.
                updatePath += info.FileName;
                await HttpHelper.DownloadFile(updatePath, path);

                return true;
            }
            else
            {
                var filePath = Path.Combine(Configuration.UpdatePath, info.FileName);
                // The source must resolve inside the update folder, or nothing is copied.
                if (!IsInsideFolder(Configuration.UpdatePath, filePath))
                    return false;

                // Overwriting replaces any copy staged by an earlier run.
                System.IO.File.Copy(filePath, path, true);

                return true;
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // The trailing separator stops sibling prefixes from matching. For example, base
            // "C:\Temp\ValneNex" becomes "C:\Temp\ValneNex\", so "C:\Temp\ValneNexOld\a.msi"
            // fails. An empty base means the current directory, and the comparison ignores case.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the current installed version of this app
        /// </summary>
        /// <returns></returns>
        public Version GetInstalledVersion()
        {
            // This is the version of the process's entry assembly, not of this library.
            return Assembly.GetEntryAssembly().GetName().Version;
        }
    }
}
