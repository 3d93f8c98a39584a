/*
 * Handles one file of an update from start to finish: it decides whether the file needs replacing,
 * downloads and verifies it, swaps it in with a backup, and then restores or deletes that backup.
 * ShouldUpdate must run first, because it fixes the target path and backup name that every later
 * step uses. AvailableUpdate calls DownloadUpdate and PerformUpdate in turn, reading CheckFailure
 * after each, and then calls RollbackUpdate or MarkSuccessful. Downloads are named by their
 * expected SHA-1 and checked against that hash and a detached PGP signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Bcpg.OpenPgp;
using log4net;

namespace Updater
{
    public class UpdateFile
    {
        [JsonProperty("file_info")]
        public UpdateFileInfo UpdateFileInfo { get; set; }
        [JsonProperty("sha_sum")]
        public string ShaSum { get; set; }
        [JsonProperty("pgp_signature")]
        public string PgpSignature { get; set; }
        private bool hasRolledBack = false;
        private bool _hasFailed = false;
        private bool _hasUpdated = false;

        /// <summary>
        /// Target path in the application or library directory; it stays null when the file type is
        /// neither bin nor lib, and the file is then skipped.
        /// </summary>
        private string _origFile;

        /// <summary>
        /// Path of the downloaded file, keyed by its expected hash; DownloadUpdate builds the same
        /// name using the platform separator.
        /// </summary>
        private string _outputFile
        {
            get { return _updateDir + "/" + ShaSum; }
        }

        private readonly string _binDir = AppDomain.CurrentDomain.BaseDirectory;
        // Path.Combine adds the separator that Mono's mono-service host leaves off BaseDirectory.
        private readonly string _libDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\lib");
        /// <summary>
        /// The original path plus a dot and the current file's SHA-1; null when the file did not
        /// exist, in which case no backup is made or restored.
        /// </summary>
        private string _origFileBackup;
        private readonly string _updateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\updates");
        private readonly ILog log = LogManager.GetLogger(typeof(UpdateChecker));

        public bool CheckFailure()
        {
            return this._hasFailed;
        }

        public bool HasUpdated()
        {
            return this._hasUpdated;
        }

        public bool ShouldUpdate()
        {
            log.Info("Checking if we need to update " + UpdateFileInfo.FileType + "/" + UpdateFileInfo.FileName);
            if (this.UpdateFileInfo.FileType == "bin")
            {
                this._origFile = _binDir + "/" + UpdateFileInfo.FileName;
            }
            if (this.UpdateFileInfo.FileType == "lib")
            {
                this._origFile = _libDir + "/" + UpdateFileInfo.FileName;
            }
            if (this._origFile == null)
            {
                log.Error("Filetype of " + this.UpdateFileInfo.FileName + " is not a valid file Only bin/lib allowed, Got: " + this.UpdateFileInfo.FileType);
                return false;
            }
            // A missing file always needs installing, and it gets no backup name.
            if (!File.Exists(_origFile))
            {
                log.Info(UpdateFileInfo.FileType + "/" + UpdateFileInfo.FileName+ " Flagged for Update: Doesn't currently exist");
                return true;
            }
            // An existing file flagged as not requiring replacement is kept, even when its hash
            // differs.
            if (File.Exists(_origFile) && !this.UpdateFileInfo.RequiresReplacement)
            {
                log.Info(UpdateFileInfo.FileType + "/" + UpdateFileInfo.FileName + " Exists and Update is flagged as not requiring replacement, Not Updating");
                return false;
            }
            try
            {
                log.Info("Checking SHASUM");
                var origFileHash = GetSha1(this._origFile);
                log.Info("Wanted Sha: " + this.ShaSum);
                log.Info(_origFile + " Sha: " + origFileHash);
                // Both sides are lowercased because GetSha1 yields lowercase hex and the server's
                // sum may not be.
                if (origFileHash.ToLower() == this.ShaSum.ToLower())
                {
                    log.Info(UpdateFileInfo.FileType + "/" + UpdateFileInfo.FileName + " ShaSums match no update required");
                    return false;
                }
                log.Info(UpdateFileInfo.FileType + "/" + UpdateFileInfo.FileName + " ShaSums do not match update required");
                // For example, app.dll whose current hash is h gets the backup name app.dll.h, so
                // each old version gets a distinct name.
                _origFileBackup = this._origFile + "." + origFileHash;
                log.Debug("Marking Backup FileName as " + _origFileBackup);
            }
            catch (Exception e)
            {
                // Without the existing file's hash there is no backup name, so it is left alone.
                log.Error("Unknown Error", e);
                return false;
            }

            return true;
        }
        public async Task DownloadUpdate(string updateServer)
        {
            // Creates the updates directory if it is missing and does nothing if it already
            // exists.
            Directory.CreateDirectory(this._updateDir);
            string requestURI = updateServer +"/" + ShaSum;
            using (var cts = new CancellationTokenSource())
            {
                HttpResponseMessage response = await UpdateChecker.client.GetAsync(requestURI, cts.Token);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    log.Error(string.Format("{0} returned non 200 Status Code, {1}, Marking Update as failed", requestURI, response.StatusCode));
                    _hasFailed = true;
                    cts.Cancel();
                    return;
                }
                // A response without Content-Length, or one longer than 100 MiB, is rejected
                // before anything is written to disk.
                if (!response.Content.Headers.ContentLength.HasValue || response.Content.Headers.ContentLength.GetValueOrDefault() > AvailableUpdate.MAX_DOWNLOAD_SIZE_BYTES)
                {
                    if (!response.Content.Headers.ContentLength.HasValue)
                    {
                        log.Error("Unable to determine ContentLength of " + requestURI + ", Marking Update as failed");
                    }
                    else
                    {
                        log.Error(string.Format("ContentLength exceeds {0} {1}, Marking Update as failed", AvailableUpdate.MAX_DOWNLOAD_SIZE_BYTES, requestURI));
                    }
                    _hasFailed = true;
                    cts.Cancel();
                    return;
                }

                var downloadFile = _updateDir + Path.DirectorySeparatorChar + ShaSum;

                // The file stream is asynchronous with a 64 KiB buffer, and FileMode.Create
                // overwrites any leftover file of the same name.
                using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                using (Stream fileStream = new FileStream(downloadFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    await contentStream.CopyToAsync(fileStream);
                }
                try
                {
                    // The signature is checked only when the hash matches. If either check fails,
                    // the download is deleted so PerformUpdate never installs it; an exception
                    // instead leaves the file in place but still marks failure.
                    if(!string.Equals(GetSha1(downloadFile),ShaSum,StringComparison.CurrentCultureIgnoreCase) || !VerifyPgpSignature(this._outputFile))
                    {
                        log.Error("Checksum Check Failed or PGP Verify Failed on "+downloadFile+", Marking update as failed");
                        _hasFailed = true;
                        File.Delete(downloadFile);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Unknown Error occured validating Download", e);
                    _hasFailed = true;
                }
            }
        }

        public void RollbackUpdate()
        {
            if (hasRolledBack)
            {
                return;    
            }
            log.Info("Performing Rollback of " + _origFile);
            // When a backup name exists but the backup file does not, nothing was moved aside, for
            // example for a file never reached or one whose backup move failed, so the current
            // file is kept.
            if (File.Exists(_origFile))
            {
                if (_origFileBackup != null && !File.Exists(_origFileBackup))
                {
                    log.Error(_origFileBackup + " does not exist presuming backup failed and current " + _origFile + " is correct");
                    return;
                }
                log.Info("Removing:  " + this._origFile);
                // With no backup name the file did not exist before, so deleting the installed
                // copy restores that state.
                File.Delete(_origFile);
            }
            if (_origFileBackup != null && File.Exists(_origFileBackup))
            {
                log.Info("Moving " + this._origFileBackup + " to " + this._origFile);
                File.Move(_origFileBackup, _origFile);
            }
            log.Info("Rollback of " + _origFile + " complete");
        }

        /// <summary>
        /// Moves the original aside, then moves the verified download onto the target path. If the
        /// backup move fails, the second move finds the target still present and throws, so both
        /// failures set _hasFailed and nothing is overwritten.
        /// </summary>
        public void PerformUpdate()
        {
            if (File.Exists(this._origFile))
            {
                try
                {
                    log.Info("Making backup of " + _origFile + " -> " + _origFileBackup);
                    File.Move(this._origFile, this._origFileBackup);
                }
                catch (Exception e)
                {
                    log.Error("Failed making a backup", e);
                    _hasFailed = true;
                }
            }
            try
            {
                log.Info("Moving " + this._outputFile + " -> " + _origFile);
                File.Move(this._outputFile,  _origFile);
                // Set only after the move succeeds; AvailableUpdate reads it to report that files
                // were replaced.
                _hasUpdated = true;
            }
            catch (Exception e)
            {
                log.Error("Failing moving update in place", e);
                _hasFailed = true;
            }
        }

        /// <summary>
        /// Called after every selected file succeeded; it deletes the backup, and a delete error is
        /// only logged, leaving the new file in place.
        /// </summary>
        public void MarkSuccessful()
        {
            try
            {
                if (_origFileBackup != null && File.Exists(_origFileBackup))
                {
                    File.Delete(_origFileBackup);
                }
            }
            catch (Exception e)
            {
                log.Error("Failed removing backup " + _origFileBackup, e);
            }
        }

        /// <summary>
        /// Reads a detached, armored signature and uses the first signature in it, feeding the file
        /// through byte by byte before checking the result against the embedded key.
        /// </summary>
        private bool VerifyPgpSignature(string file)
        {
            log.Info("Verifying PGP Signature of " + file);
            log.Info("PGP Signature:\n"+PgpSignature);
            PgpPublicKey publicKey = PublicKey.GetPgpSignerPublicKey();
            using (Stream fileStream = File.OpenRead(file))
            {
                using (Stream signatureStream = new MemoryStream(Encoding.ASCII.GetBytes((this.PgpSignature))))
                {

                    try
                    {
                        PgpObjectFactory pgpObjectFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(signatureStream));
                        // A payload that is not a signature list fails this cast; the exception is
                        // caught and treated as a failed check.
                        PgpSignatureList pgpSignatures = (PgpSignatureList) pgpObjectFactory.NextPgpObject();
                        PgpSignature pgpSignature = pgpSignatures[0];
                        pgpSignature.InitVerify(publicKey);
                        int current;
                        // ReadByte returns -1 at end of file, ending the loop after every byte has
                        // gone into the signature.
                        while ((current = fileStream.ReadByte()) >= 0)
                        {
                            pgpSignature.Update((byte)current);
                        }
                        if (pgpSignature.Verify())
                        {
                            
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Got exception verifying Signature", e);
                        return false;
                    }
                }
            }
            // Reached when Verify returns false.
            log.Error(file + " FAILS PGP VERIFICATION");
            return false;
        }

        /// <summary>
        /// Returns 40 lowercase hex digits with the dashes that BitConverter inserts removed;
        /// throws if the file cannot be opened.
        /// </summary>
        private string GetSha1(string FilePath)
        {
            using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                using ( var bs = new BufferedStream(fs))
                    using (var sha = new SHA1CryptoServiceProvider())
                    {
                       return BitConverter.ToString(sha.ComputeHash(bs)).Replace("-", "").ToLower();
                    }
        }
    }

    /// <summary>
    /// File metadata from the server: FileType picks bin or lib as the target directory, and
    /// RequiresReplacement decides whether an existing file is compared at all.
    /// </summary>
    public class UpdateFileInfo
    {
        [JsonProperty("file_type")]
        public string FileType { get; set; }
        public string FileName { get; set; }
        [JsonProperty("operating_system")]
        public string OperatingSystem { get; set; }
        [JsonProperty("requires_replacement")]
        public bool RequiresReplacement { get; set; }
    }
}
