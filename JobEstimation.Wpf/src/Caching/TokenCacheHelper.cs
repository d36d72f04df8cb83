/*
 * Plugs into MSAL's token cache callbacks. Before each access the cache is filled from one file,
 * and after an access that changed it the cache is written back. Both callbacks take the same
 * static lock, so within this process a read never overlaps a write of the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace JobEstimation.Wpf.Caching
{
    /// <summary>
    /// Keeps MSAL's user token cache in a file under LocalApplicationData, so a signed-in account
    /// survives a restart. With protect set the file is encrypted for the current Windows user.
    /// </summary>
    public static class TokenCacheHelper
    {
        public static readonly string CacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JobEstimator", "msalcache.bin");

        private static readonly object FileLock = new object();

        public static void EnableSerialization(ITokenCache tokenCache, bool protect)
        {
            tokenCache.SetBeforeAccess(args =>
            {
                lock (FileLock)
                {
                    // With no file yet, as on a first run, the cache is left as it is.
                    if (!File.Exists(CacheFilePath))
                        return;
                    var data = File.ReadAllBytes(CacheFilePath);
                    // The same protect flag is used for reading and for writing, so a file written
                    // with the other setting cannot be read back.
                    if (protect)
                        data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                    args.TokenCache.DeserializeMsalV3(data);
                }
            });
            tokenCache.SetAfterAccess(args =>
            {
                if (!args.HasStateChanged)
                    return;
                lock (FileLock)
                {
                    var data = args.TokenCache.SerializeMsalV3();
                    if (protect)
                        data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                    // Creates the JobEstimator folder on the first write; it does nothing when the
                    // folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath));
                    File.WriteAllBytes(CacheFilePath, data);
                }
            });
        }
    }
}
