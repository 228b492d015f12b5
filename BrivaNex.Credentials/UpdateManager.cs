using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace BrivaNex.Credentials
{
    /// <summary>One file of an update: its path relative to the manifest's folder and the program's folder.</summary>
    public class UpdateFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
    }

    public class UpdateCheckResult
    {
        public bool CheckSuccessful { get; set; }
        public bool UpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public double TotalDownloadSizeMB { get; set; }
        public List<UpdateFile> FilesToUpdate { get; set; } = new List<UpdateFile>();
        public string ReleaseNotes { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Check for Updates. The update manifest (JSON: {"Version": ..., "ReleaseNotes": ...,
    /// "Files": [{"Path": ..., "Size": ...}]}) is read from the address in BRIVANEX_UPDATE_URL or
    /// "UpdateUrl" in progdata/renmerex.json, else from the update server's. The listed files lie
    /// beside the manifest; they are downloaded to update_temp and copied over the program's folder.
    /// </summary>
    public static class UpdateManager
    {
        private const string DefaultUpdateUrl = "https://renmerex.example/TAUpdate/TA2025/Update.dat";
        private static readonly HttpClient Http = new HttpClient();

        public static string UpdateFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_temp");

        private static string UpdateUrl
        {
            get
            {
                string url = RenmeRexCredentials.Read("BRIVANEX_UPDATE_URL", "UpdateUrl");
                return string.IsNullOrEmpty(url) ? DefaultUpdateUrl : url;
            }
        }

        /// <summary>The version of the program (BrivaNex.dll) in this folder.</summary>
        private static Version CurrentVersion() =>
            AssemblyName.GetAssemblyName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrivaNex.dll")).Version;

        public static UpdateCheckResult CheckForUpdate()
        {
            var result = new UpdateCheckResult();
            try
            {
                Version current = CurrentVersion();
                result.CurrentVersion = current.ToString();
                var manifest = JsonSerializer.Deserialize<Manifest>(Http.GetStringAsync(UpdateUrl).GetAwaiter().GetResult());
                result.LatestVersion = manifest.Version;
                result.ReleaseNotes = manifest.ReleaseNotes;
                result.FilesToUpdate = manifest.Files ?? new List<UpdateFile>();
                result.TotalDownloadSizeMB = Math.Round(result.FilesToUpdate.Sum(f => f.Size) / (1024.0 * 1024.0), 2);
                result.UpdateAvailable = Version.Parse(manifest.Version) > current;
                result.CheckSuccessful = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Downloads each listed file to the update folder, reporting percent done and the file's
        /// path. False when a download fails (ErrorMessage tells why).
        /// </summary>
        public static bool DownloadUpdate(UpdateCheckResult result, Action<int, string> progress)
        {
            try
            {
                var baseUri = new Uri(UpdateUrl);
                for (int i = 0; i < result.FilesToUpdate.Count; i++)
                {
                    var file = result.FilesToUpdate[i];
                    string target = Path.Combine(UpdateFolder, file.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    byte[] content = Http.GetByteArrayAsync(new Uri(baseUri, file.Path)).GetAwaiter().GetResult();
                    File.WriteAllBytes(target, content);
                    progress?.Invoke((i + 1) * 100 / result.FilesToUpdate.Count, file.Path);
                }
                return true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Ends the program; a script waits for it to close, copies the downloaded files over its
        /// folder and starts it again.
        /// </summary>
        public static void InstallAndRestart(UpdateCheckResult result)
        {
            string appFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string script = Path.Combine(appFolder, "update_install.cmd");
            File.WriteAllText(script,
                "@echo off\r\n" +
                $":wait\r\ntasklist /fi \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
                $"xcopy /e /y /q \"{UpdateFolder}\\*\" \"{appFolder}\"\r\n" +
                $"rmdir /s /q \"{UpdateFolder}\"\r\n" +
                $"start \"\" \"{Environment.ProcessPath}\"\r\n");
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { CreateNoWindow = true, UseShellExecute = false });
            Environment.Exit(0);
        }

        private class Manifest
        {
            public string Version { get; set; }
            public string ReleaseNotes { get; set; }
            public List<UpdateFile> Files { get; set; }
        }
    }
}
