/*
 * Drives an update run for the user named in a settings file. The constructor loads the settings
 * and sets the process-wide default web proxy. CheckForUpdates then asks the server for this
 * user's update and hands the parsed AvailableUpdate to CheckAndDeployUpdates. When files failed
 * or were replaced, it calls UploadLog to report the result. The static HttpClient is shared with
 * UpdateFile for downloads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using SecureMailConfiguration;
using SecureMailLib.configuration;

namespace Updater
{
    public class UpdateChecker
    {
        private readonly SettingsFile SettingsFile;
        public static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Set only by CheckForUpdates; UploadLog does nothing while this is null.
        /// </summary>
        private AvailableUpdate _update;
        private readonly string _user;
        private readonly string _updateURL;

        private ILog log = LogManager.GetLogger(typeof(UpdateChecker));

        public UpdateChecker(string SecureCfg)
        {
            Logging.SetupLogging();
            this.SettingsFile = new SettingsFile(SecureCfg);
            this.SettingsFile.Load();
            // A missing ProxyHost becomes the built-in default host, which takes the else branch:
            // that keeps the existing default proxy and gives it the logged-in user's network
            // credentials.
            var proxyHost = (string)SettingsFile["ProxyHost"] ?? "updatehost.example";
            if (proxyHost != "updatehost.example")
            {
                var proxyUsername = (string)SettingsFile["ProxyUsername"] ?? "";
                var proxyPassword = ProxyConfig.Scrambler((string)SettingsFile["ProxyPassword"] ?? "", debug: false);
                int proxyPort;
                if (!int.TryParse((string)SettingsFile["ProxyPort"], out proxyPort))
                    proxyPort = SecureInfo.DEF_PROXYPORT;

                var proxyAddress = "http://" + (string)SettingsFile["ProxyHost"];

                if (proxyPort != 80)
                    proxyAddress = proxyAddress + ":" + proxyPort.ToString();

                var proxyObject = new WebProxy();
                proxyObject.Address = new Uri(proxyAddress);

                if (!String.IsNullOrEmpty(proxyUsername))
                    proxyObject.Credentials = new NetworkCredential(proxyUsername, proxyPassword);

                // Sets the default proxy for the whole process, not just for this instance.
                WebRequest.DefaultWebProxy = proxyObject;
            }
            else
                WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

            _user = (string)SettingsFile["Username"];
            // Request URLs append the user name directly onto this value, so a configured
            // UpdateURL needs its own trailing slash, as the default has.
            _updateURL = (string)SettingsFile["UpdateURL"] ?? "https://updatehost.example/update/api/dotnet/";
        }

        public async Task UploadLog()
        {
            // There is nothing to report before a check has parsed an update, or without a user to
            // post under.
            if (_update == null || _user == null)
            {
                return;
            }
            string logfileText;
            try
            {
                logfileText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "last_update.log"));
            }
            catch(Exception ex)
            {
                // A read error replaces the log text, so the report is still sent.
                logfileText = "Error Reading log file: " + ex.ToString();
            }
            // The second value is true when the run did not fail; for example, a rolled-back
            // update posts (false, false, text).
            UpdateLogReport<bool, bool, string> res = new UpdateLogReport<bool, bool, string>(false, !_update.HasFailed(), logfileText);
            log.Info("Uploading Log File");
            var content = new StringContent(JsonConvert.SerializeObject(res),
                                            Encoding.UTF8, "application/json");

            await client.PostAsync(_updateURL + this._user + "/log", content).ConfigureAwait(false);
            log.Info("Successfully uploaded log file");
        }

        public async Task CheckForUpdates()
        {
            if (_user == null)
            {
                log.Info("No Dotnet User found Ignoring update check");
                return;
            }
            log.Info("Checking For Updates for Dotnet User " + _user);
            // Any status other than 200 counts as no update; an exception from this request is
            // raised outside the try block and reaches the caller.
            HttpResponseMessage response = await client.GetAsync(_updateURL + this._user).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                log.Info("No update found for " + _user);
                return;
            }
            string content = await response.Content.ReadAsStringAsync();

            try
            {
                log.Debug("Update Payload:\n"+ content);
                JObject parsedContent = JObject.Parse(content);
                // A payload without a response property throws here and ends in the catch below,
                // as do exceptions from deploying or uploading.
                _update = parsedContent["response"].ToObject<AvailableUpdate>();
                if (_update == null)
                {
                    log.Error("Payload did not Serialize into an AvailableUpdate");
                    return;
                }
                await _update.CheckAndDeployUpdates();

                // Failure is tested first because a run can both replace files and fail; in that
                // case the files were rolled back, so the run is logged as a failure.
                if (_update.HasFailed())
                {
                    log.Error("Update has been flagged as a failure");
                    await UploadLog();
                    return;
                }
                if (_update.HasUpdated())
                {
                    log.Info("Update applied successfully");
                    await UploadLog();
                    return;
                }
                else
                {
                    log.Info("No Update Required");
                }
            }
            catch (Exception e)
            {
                log.Error("Something went wrong pasting server response", e);
            }


        }
    }
}
