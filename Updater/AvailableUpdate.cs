/*
 * Describes one update offer from the server and applies it as a unit. CheckAndDeployUpdates picks
 * the files whose ShouldUpdate says yes and checks free disk space. It then downloads and installs
 * those files one at a time, stopping at the first failure. Afterwards every selected file is
 * either rolled back or told to delete its backup, so the set lands or reverts together, and the
 * caller reads HasFailed and HasUpdated once the task completes.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;

namespace Updater
{
    public class AvailableUpdate
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Point { get; set; }
        public int Build { get; set; }
        [JsonProperty("update_location")]
        public string UpdateLocation { get; set; }
        [JsonProperty("update_files")]
        public UpdateFile[] UpdateFiles { get; set; }
        private bool _hasFailed;
        private bool _hasUpdated;

        private readonly ILog log = LogManager.GetLogger(typeof(UpdateChecker));

        /// <summary>
        /// Equals 100 MiB (100 × 1024 × 1024); UpdateFile.DownloadUpdate also uses it as the
        /// per-file download limit.
        /// </summary>
        public static readonly long MAX_DOWNLOAD_SIZE_BYTES = 104857600;

        public async Task CheckAndDeployUpdates()
        {
            log.Info("Update Server: " + UpdateLocation);
            // ToArray runs ShouldUpdate exactly once per file; that call records each file's
            // target and backup paths, which the download, install and rollback loops below depend
            // on.
            UpdateFile[] requireUpdates = UpdateFiles.Where(x => x.ShouldUpdate()).ToArray();
            if (requireUpdates.Length > 0)
            {
                try
                {
                    log.Info("Determing if we have enough disk space for update");
                    var fileInfo = new FileInfo(AppDomain.CurrentDomain.BaseDirectory);
                    var driveInfo = new DriveInfo(fileInfo.Directory.Root.FullName);
                    // Reserves twice the size cap for each file; for example, three files need
                    // 104857600 × 3 × 2 = 629145600 bytes.
                    var requiredSpace = MAX_DOWNLOAD_SIZE_BYTES*requireUpdates.Length *2;
                    log.Info("Available Space: " + driveInfo.AvailableFreeSpace + ", Wanted Space: " + requiredSpace);
                    if (requiredSpace > driveInfo.AvailableFreeSpace)
                    {
                        log.Error("Not enough space to perform update (min 200mb per update file)");
                        _hasFailed = true;
                        return;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Got exception when checking disk usage", e);
                    _hasFailed = true;
                    return;
                }
            }
            // Failure is checked after the download, so a bad download is never installed, and
            // again after the install, so no later file is attempted.
            foreach (var update in requireUpdates)
            {
                await update.DownloadUpdate(UpdateLocation);
                if (update.CheckFailure())
                {
                    _hasFailed = true;
                    break;
                }
                update.PerformUpdate();
                if (update.HasUpdated())
                {
                    _hasUpdated = true;
                }
                if (update.CheckFailure())
                {
                    _hasFailed = true;
                    break;
                }
            }
            // Rollback covers the whole selected set, including files the loop never reached;
            // RollbackUpdate leaves such a file as it is because no backup of it exists.
            if (_hasFailed)
            {
                foreach (var update in requireUpdates)
                {
                    update.RollbackUpdate();
                }
            }
            else
            {
                foreach (var update in requireUpdates)
                {
                    update.MarkSuccessful();
                }
            }
        }

        public bool HasFailed()
        {
            return _hasFailed;
        }

        public bool HasUpdated()
        {
            return _hasUpdated;
        }
    }
}
