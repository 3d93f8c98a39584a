/*
 * Runs a secure mail session against a single web endpoint. Every exchange is a form-encoded POST
 * whose "action" field selects the operation, and the plain-text reply is read line by line.
 * ListMessages reads the reply's delimiter and session ID into fields, and later calls depend on
 * them. DownloadMessages pulls batches of reports, decrypts them or handles them as read receipts,
 * and exports them. Outcomes are recorded in inherited hashtables, which SendStatus reports back
 * and DeleteMessages uses to build its removal request. Outgoing traffic all goes through
 * SendMessage: encrypted HL7 exports, outbox files and HL7 acknowledgements.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SecureMailLib.configuration;
using SecureMailConfiguration;
using SecureMailLib.encryption;
using SecureMailLib.PGP;
using SecureMailLib.ReportMetaParsers;

namespace SecureMailLib.sessions
{
	/// <summary>
	/// Session variant that talks to the server over HTTP; the base class supplies the username,
	/// directories, output and error logging, and the message hashtables used below.
	/// </summary>
	class HttpopSession : ProSession
	{

        /// <summary>
        /// Values sent in the "action" form field: ListMessages sends mlString,
        /// GenerateDlndMessageNumbers sends mdString, SendStatus sends msString, SendMessage sends
        /// mmString and DeleteMessages sends dmString.
        /// </summary>
        static string mlString = "ml";
        static string mdString = "md";
        static string mwString = "mw";
        static string mcString = "mc";
        static string muString = "mu";
        static string mpString = "mp";
        static string mnString = "mn";
        static string msString = "ms";
        static string mmString = "mm";
        static string mrString = "mr";
        static string dmString = "dm";
        /// <summary>
        /// One static HttpClient is shared by every session instance, so the User-Agent header set
        /// by ResetUserAgent applies to all of them; the last session to reset it wins.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
	    /// <summary>
	    /// Matches each run of digits; DownloadMessages keeps the last match on a START line as the
	    /// message ID.
	    /// </summary>
	    static readonly Regex rx = new Regex(@"\d+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		string mAuthString;
		/// <summary>
		/// Null until ListMessages reads a "session=" line; after that it is added to the download,
		/// status, delete and send posts, but not to provider or key lookups.
		/// </summary>
		string mSessionID;
		/// <summary>
		/// Stays '\0' until ListMessages reads a "delimiter=" line; it splits list lines, builds
		/// the START, END and INFO markers in DownloadMessages, and joins keys to reasons in
		/// PopulateErrorPostString.
		/// </summary>
		char mDelimiter;
		int mHostLostLevel;
	    private string mPassword;
	    private bool mUseProxy;
	    /// <summary>
	    /// Caches each looked-up username's raw key response for the lifetime of this session, so
	    /// each user is fetched at most once unless a fetch fails.
	    /// </summary>
	    private Hashtable mPGPKeyHash;
        private string mEmailAddress;
        private string mHttPopURL;
	    private SettingsFile mSettingsFile;
	    private HashFile hfRcpt;
	    private HashFile hfSum;
	    private HashFile hfLogReceipt;
	    /// <summary>
	    /// Caches provider name to server-side user, including the literal "Provider not found"
	    /// reply, so a missing provider is not asked about again.
	    /// </summary>
	    private Hashtable mProviderCache;
	    /// <summary>
	    /// Both stay "Unknown" when the DNS lookup in the constructor fails; they are only used in
	    /// the User-Agent string.
	    /// </summary>
	    private readonly string mHostname = "Unknown";
	    private readonly string mLocalIP = "Unknown";
	    private string mProxyHost = "";
	    private string mProxyUser = "";
	    private string mProxyPass = "";
	    private int mProxyPort = SecureInfo.DEF_PROXYPORT;

    public HttpopSession(string httpPopURL,string username, string password, string baseDir, string exportDir, string hl7AckDir, int sequenceNum, SettingsFile settingsFile)
            : base(baseDir, exportDir, hl7AckDir, sequenceNum, username)
        {
            this.mHttPopURL = httpPopURL;
            this.mSettingsFile = settingsFile;
            // A missing "Disabled" setting counts as "0"; only the exact text "1" marks the
            // session disabled.
            var stDisabled = (string) settingsFile["Disabled"] ?? "0";
            if (stDisabled == "1")
            {
                disabled = true;
            }

            // A proxy is configured only when ProxyHost is set to something other than the
            // built-in default host; an absent setting also means no proxy.
            var stProxyHost = (string)settingsFile["ProxyHost"] ?? "mail.galvalor.net";
	        if (stProxyHost != "mail.galvalor.net")
	        {
	            mUseProxy = true;
	            mProxyUser = (string)settingsFile["ProxyUsername"] ?? "";
	            // The stored proxy password is passed through SimpleScramble.Scrambler with false
	            // before it is used as a credential.
	            mProxyPass = SimpleScramble.Scrambler((string) settingsFile["ProxyPassword"] ?? "",
	                false);
	            // A missing or unreadable ProxyPort keeps the default, DEF_PROXYPORT.
	            if (!int.TryParse((string)settingsFile["ProxyPort"], out mProxyPort))
	                mProxyPort = SecureInfo.DEF_PROXYPORT;

	            var proxyServerUrl = string.Format("http://{0}", (string)settingsFile["ProxyHost"]);
	            if (mProxyPort != 80)
	            {
	                proxyServerUrl = String.Format("{0}:{1}", proxyServerUrl, mProxyPort);
	            }
	            var proxy = new WebProxy
	            {
	                Address = new Uri(proxyServerUrl)
	            };
	            if (!String.IsNullOrEmpty(mProxyUser))
	            {
	                proxy.Credentials = new NetworkCredential(mProxyUser, mProxyPass);
	            }
                // This replaces the process-wide default proxy, so it affects every
                // WebRequest-based caller in the process, not only this session.
                WebRequest.DefaultWebProxy = proxy;
	        }
            else
            {
                // Without a custom proxy, the existing default proxy is kept, but it authenticates
                // with the credentials of the account running the process.
                System.Net.WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            mPassword = password;

            mEmailAddress = string.Format("{0}@{1}", username, SecureInfo.DOMAIN);

            mPGPKeyHash = new Hashtable();
            mProviderCache = new Hashtable();

            // A failure opening any of the three hash files is logged and construction continues;
            // any file not opened before the failure leaves its field null.
            try
            {
                hfRcpt = new HashFile(mBaseDir + SecureInfo.RECEIPT_FILE_NAME, SecureInfo.HASH_FILE_DELIMITER);
                hfSum = new HashFile(mBaseDir + SecureInfo.SUM_FILE_NAME, SecureInfo.HASH_FILE_DELIMITER);
                hfLogReceipt = new HashFile(mBaseDir + SecureInfo.RECEIPTLOG_HF_NAME, SecureInfo.HASH_FILE_DELIMITER);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
            // Any DNS failure, including First finding no IPv4 address, is swallowed so the host
            // name and IP fall back to "Unknown"; if only the IP lookup fails, the host name
            // already set is kept.
            try
            {
                mHostname = Dns.GetHostName();
                mLocalIP = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(
                    x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();
            }
            catch (Exception)
            {
            }

            // The header is set here and again at the start of each ListMessages, because the
            // shared client may have been given another session's User-Agent meanwhile.
            ResetUserAgent();
        }

        private void ResetUserAgent()
	    {
            // Remove comes first because adding a second User-Agent value would append to the
            // existing header instead of replacing it.
            client.DefaultRequestHeaders.Remove("User-Agent");
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", GenerateUserAgent());
	    }

        /// <summary>
        /// Generates user agent for our POST commands
        /// </summary>
        /// <returns>The User Agent</returns>
        string GenerateUserAgent()
	    {
	        // The "Version" setting is reported under the Java label; missing values, and a
	        // missing "ShellVersion" in the AppDomain data, appear as "Unknown".
	        var stJavaVersion = (string) mSettingsFile["Version"] ?? "Unknown";
	        var stShellverison = (string) AppDomain.CurrentDomain.GetData("ShellVersion") ?? "Unknown";

	        return string.Format(
	            "Username: {0} Version: WindowsService, Lib:{1}.{2}, Shell:{3}, Java: {4} HardwareID: {5} Hostname: {6} LocalIP: {7}",
	            mUsername, StaticThings.VERSION, StaticThings.BUILD, stShellverison, stJavaVersion,PCIdentifier.getHardwareID(),
	            mHostname, mLocalIP);

    }

        /// <summary>
        /// Creates URL Encoded strings with Message IDs
        /// </summary>
        private List<KeyValuePair<string, string>> GenerateDlndMessageNumbers(int batchSize, bool firstRun = false)
        {
            // Builds the download request. With batchSize 0, every ID left in mReportHash is sent
            // and the table is cleared. Otherwise, at most batchSize IDs are sent and removed, so
            // repeated calls drain the table. For example, 5 queued IDs with batchSize 2 give two
            // "guid[]" entries and leave 3 queued.
            var postValues = new List<KeyValuePair<string,string>>();
            postValues.Add(new KeyValuePair<string, string>("user", mUsername));
            postValues.Add(new KeyValuePair<string, string>("pass", mPassword));
            postValues.Add(new KeyValuePair<string, string>("action", mdString));
            if (mSessionID != null)
                postValues.Add(new KeyValuePair<string, string>("session", mSessionID));
            if (batchSize == 0)
            {
                // Keys are posted before the table is cleared, so a failed post afterwards loses
                // these IDs from mReportHash.
                PopulatePostStrings("guid[]", mReportHash, postValues);
                mReportHash.Clear();
            }
            else
            {
                UpdateOutput(2, string.Format("Downloading batch of {0} message(s)", batchSize));
                PopulateDnldPostStrings("guid[]", mReportHash, postValues, batchSize);
            }
            // Bounce IDs go only with the first batch, and mBounceHash itself is not cleared here.
            if (firstRun)
                PopulatePostStrings("buid[]", mBounceHash, postValues);
            return postValues;
        }

        private void PopulatePostStrings(string idName, Hashtable hash, List<KeyValuePair<string,string>> postValues)
        {
            foreach (DictionaryEntry message in hash)
            {
                postValues.Add(new KeyValuePair<string,string>(idName, message.Key.ToString()));
            }
        }

        private void PopulateErrorPostString(string idName, Hashtable hash, List<KeyValuePair<string,string>> postValues)
        {
            foreach (DictionaryEntry d in hash)
            {
                // Each entry becomes key, delimiter and reason; for example, key "42", delimiter
                // '|' and value "Failed Decryption" give "42|Failed Decryption".
                postValues.Add(new KeyValuePair<string,string>(idName, d.Key.ToString() + mDelimiter + d.Value.ToString()));
            }
        }

        private void PopulateDnldPostStrings(string idName, Hashtable hash, List<KeyValuePair<string,string>> postValues, int batchSize)
        {
            // Hashtable enumeration order is unspecified, so which IDs land in a given batch is
            // not defined, only how many.
            int index = 0;
            var keyRemoveList = new List<Object>();
            foreach (DictionaryEntry message in hash)
            {
                if (index >= batchSize)
                    break;
                postValues.Add(new KeyValuePair<string,string>(idName, message.Key.ToString()));
                index++;
                keyRemoveList.Add(message.Key);
            }
            // Keys are removed after the loop because changing a Hashtable while enumerating it
            // throws InvalidOperationException.
            foreach (Object key in keyRemoveList)
                hash.Remove(key);
        }

        public bool SendWhoAmI()
        {
			// The key is resent only when registration allows it and the session may continue; an
			// exception is logged, and the result is true in every case.
			if (okayToContinue && mWhoamiReg) {
				try {
					ResendAsciiKey ();
				} catch (Exception e) {
					LogError (e.ToString ());
				}
			}
			return true;
		}

		private async Task<string> GetProviderUser(string provider)
		{
			// On a cache miss, the provider is looked up with a "pl" post and the trimmed reply is
			// cached. If the request fails, nothing is cached and null is returned, so the next
			// call tries again.
			string stProviderUser =(string) mProviderCache [provider];
			if (stProviderUser == null) 
			{
				try {
					UpdateOutput(9, "Looking up provider " + provider);
                    var postValues = new List<KeyValuePair<string, string>>();
                    postValues.Add(new KeyValuePair<string, string>("user", mUsername));
                    postValues.Add(new KeyValuePair<string, string>("pass", mPassword));
                    postValues.Add(new KeyValuePair<string, string>("action", "pl"));
                    postValues.Add(new KeyValuePair<string, string>("provider", provider));
                    var request = new FormUrlEncodedContent(postValues);
                    var response = await client.PostAsync(mHttPopURL, request);
                    var responseString = await response.Content.ReadAsStringAsync();

                    stProviderUser = responseString.Trim();
                    mProviderCache.Add(provider, stProviderUser);
                    UpdateOutput(9, "Got User: " + stProviderUser + " for provider: " + provider);
				} 
				catch (Exception e) 
				{
					LogError(e.ToString());
				}
			}
			// The server's "Provider not found" text is mapped to null so callers only need a
			// single null check.
			if (stProviderUser == "Provider not found")
				return null;
		    return stProviderUser;
		}

		private async Task<string> GetKey(string stUsername)
        {
			UpdateOutput(9, "Check hash for " + stUsername);
			// Returns the cached key, or fetches it with an "mk" post and caches the whole reply
			// unchanged. A failed request is written to output level 1 and yields null without
			// caching.
			string stPGPKey = (string) mPGPKeyHash [stUsername];
			if (stPGPKey == null) 
			{
				try {
					UpdateOutput(9, "Doing Keyfetch for " + stUsername);
                    var postValues = new List<KeyValuePair<string, string>>();
                    postValues.Add(new KeyValuePair<string, string>("user", mUsername));
                    postValues.Add(new KeyValuePair<string, string>("pass", mPassword));
                    postValues.Add(new KeyValuePair<string, string>("action", "mk"));
                    postValues.Add(new KeyValuePair<string, string> ("kid", stUsername));
                    var request = new FormUrlEncodedContent(postValues);
                    var response = await client.PostAsync(mHttPopURL, request);
                    stPGPKey = await response.Content.ReadAsStringAsync();
                    mPGPKeyHash.Add (stUsername, stPGPKey);
				} 
				catch (Exception exception) 
				{
					UpdateOutput(1,exception.ToString());
				}
			}
			else 
			{
				UpdateOutput(9,"Got Cached Key for " + stUsername);
			}
			return stPGPKey;
		}

		public async Task<bool> SendExports()
		{
			// Walks every file under the HL7ExportDir setting, subfolders included. Each file goes
			// to its provider's user as a PGP-encrypted message. A file is deleted only after
			// SendMessage succeeds, so anything that failed stays for the next run. An exception
			// anywhere in the loop stops the remaining files, and the method still returns true.
			string stExportDir = (string)mSettingsFile["HL7ExportDir"];
			try 
			{
				string[] fileEntries = Directory.GetFiles(stExportDir,"*.*", SearchOption.AllDirectories);

				foreach (string file in fileEntries) 
				{
					string stHL7Message = File.ReadAllText(file);
					HL7Parser oHl7Parser = new HL7Parser(stHL7Message);
					string stRadiologyProvider = oHl7Parser.getReceiver();

					// Receiver unknown, fall back to the name of the folder holding the file
					if (stRadiologyProvider == "unknown")
					{
						// A file in "...\ClinicA\msg.hl7" is sent to the provider "ClinicA".
						var stFolder = Path.GetDirectoryName(file);
						stRadiologyProvider = Path.GetFileName(stFolder);
					}
					string stMessageSubject = "PGP Encrypted HL7 Message";
					// The last extension, if any, is dropped, e.g. "ORU123.hl7" gives "ORU123".
					string stMessageFilename = Path.GetFileNameWithoutExtension (file);
					string stTimeStamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // The ID has the form "~R.<name>.<17-digit timestamp>". The "~R." prefix is
                    // distinct from the "~H" prefix that DownloadMessages looks for on receipts.
                    string stMessageID = "~R." + stMessageFilename + "." + stTimeStamp;

                    UpdateOutput (1, "Receiving public key for " + stRadiologyProvider);
					UpdateOutput (0, "Sending Encrypted HL7 Message To: " + stRadiologyProvider);

					string stUser = await GetProviderUser (stRadiologyProvider);
					if (stUser == null) {
						UpdateOutput (0, "Unable to find provider: " + stRadiologyProvider + " for HL7 Message: " + Path.GetFileName (file));
					} else {
						string stKey = await GetKey (stUser);
						if (stKey != null) {
							// Encrypts with the raw key text returned by GetKey, which may be any
							// server reply, not necessarily a valid key.
							string stProviderMessage = Encrypt (stKey,stHL7Message);
							if (await SendMessage(stUser + "@galvalor.net",stMessageSubject,stProviderMessage,stMessageID)) {
                                try {
                                    // A failure to record the send in the database is logged but
                                    // does not stop the file from being deleted.
                                    LogSentHL7(stMessageID,oHl7Parser.getPerformedDate(),oHl7Parser.getProvider(),
                                        oHl7Parser.getPatient(),oHl7Parser.getTestName(),oHl7Parser.getReferrer());
                                }
                                catch (Exception e) {
                                    LogError ("Error logging sending HL7");
                                    LogError(e.ToString());
                                }
								try {
									File.Delete (file);
								} catch (Exception e) {
									LogError ("Error removing " + Path.GetFileName (file));
									LogError(e.ToString());
								}
							} 
						} 
						else 
						{
							UpdateOutput (0, "Error retrieving encryption key for " + stRadiologyProvider + " while sending " + Path.GetFileName (file));
							// With no usable key, the file is kept and a notice goes to the
							// KEYMASTER address; the result of that notice is ignored.
							await SendMessage (SecureInfo.KEYMASTER, "Failed to send an encrypted report", "Unable to find a valid key for " + stRadiologyProvider + " on the Galvalor.net server while sending " + file, null);
						}
					}
				}

			}
			catch (Exception e) 
			{
				LogError (e.ToString ());
			}
			return true;
		}

        public async Task<bool> SendStatus()
        {
            // Reports the session's outcome back to the server. Exported IDs go as "suid[]",
            // queued IDs as "quid[]" and failed IDs as "fuid[]", the last two with their reasons.
            // Any failure also marks the session as errored and attaches the public keyring text
            // to mError.
            var postValues = new List<KeyValuePair<string, string>>();
            postValues.Add(new KeyValuePair<string, string>("user", mUsername));
            postValues.Add(new KeyValuePair<string, string>("pass", mPassword));
            postValues.Add(new KeyValuePair<string, string>("action", msString));
            if (mFailedHash.Count > 0)
            {
                mIsError = true;
                var stKey = "Unable to parse Encryption Key!!!";
                try
                {
                   // If the keyring cannot be read, the exception text is attached instead, so the
                   // report always says something about the key.
                   stKey = File.ReadAllText(mPubRingName);
                }
                catch (Exception ex)
                {
                    stKey = "Failed to load encryption key err: " + ex;
                }
                // mError is appended to rather than replaced, so calling this again in the same
                // session repeats the key text.
                mError = mError + "\nUsing following encryption key:\n" + stKey;
            }

            if(mIsError)
                postValues.Add(new KeyValuePair<string, string>("baderror", mError));
            if (mSessionID != null)
                postValues.Add(new KeyValuePair<string, string>("session", mSessionID));

            PopulatePostStrings("suid[]", mExportedHash, postValues);
            PopulateErrorPostString("quid[]", mQueuedHash, postValues);
            PopulateErrorPostString("fuid[]", mFailedHash, postValues);

            var request = new FormUrlEncodedContent(postValues);
            var response = await client.PostAsync(mHttPopURL, request);
            var responseString = await response.Content.ReadAsStringAsync();

            UpdateOutput(0, "Cleaning up.");
            using (StringReader sr = new StringReader(responseString))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Check for bad error
                    if (line.StartsWith("Error"))
                    {
                        await SendMessage(SecureInfo.KEYMASTER, "Download Error", mError, null);
                    }
                    else
                        UpdateOutput(0, line);
                }
            }
            UpdateOutput(0, "Session Finished");
            return true;
        }

        public async Task<bool> ListMessages()
        {
			// Lists the messages waiting on the server. Control lines set the delimiter and the
			// session ID, and each data line is passed to CheckSubject. An "error=" line makes the
			// method return false, but reading continues.
			mTimeOutReached = false;

            var soFarSoGood = true;

            ResetUserAgent();

            UpdateOutput(0, "Connecting to mailhost...");
            UpdateOutput(0, "Attempting Download for user: " + mUsername);
            UpdateOutput(10, "Username/Password: " + mAuthString);
            UpdateOutput(10, "Base URL: " + mHttPopURL);

            var values = new[]
            {
                new KeyValuePair<string, string>("user", mUsername),
                new KeyValuePair<string, string>("pass", mPassword),
                new KeyValuePair<string, string>("action", mlString)
            };

            var request = new FormUrlEncodedContent(values);
            var response = await client.PostAsync(mHttPopURL, request);
            UpdateOutput(0, "Connected");
            UpdateOutput(0, "Checking for new messages");
            using (StringReader sr = new StringReader(await response.Content.ReadAsStringAsync()))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // The delimiter is the single character right after '=', so "delimiter=|"
                    // makes '|' the separator and anything after it is ignored.
                    if (line.StartsWith("delimiter="))
                    {
                        int indexDelimiter = line.IndexOf("=") + 1;
                        mDelimiter = line[indexDelimiter];
                        UpdateOutput(2, String.Format("Using {0} as delimiter", mDelimiter));
                        continue;
                    }

                    if (line.StartsWith("session="))
                    {
                        int indexSession = line.IndexOf("=") + 1;
                        mSessionID = line.Substring(indexSession);
                        UpdateOutput(2, "Session ID: " + mSessionID);
                        continue;
                    }

                    // This check comes before the "error=" check, so an error line that contains
                    // the delimiter is treated as a data line.
                    if (line.Contains(mDelimiter))
                    {
                        string[] parameters = line.Split(mDelimiter);
                        // Only the first three fields are used, as uid, subject and recipient, so
                        // extra fields are ignored; fewer than three is logged as unparseable.
                        if (parameters.Length >= 3)
                        {
                            string uid = parameters[0];
                            string subject = parameters[1];
                            string recipient = parameters[2];
                            UpdateOutput(10, "IN : " + line);
                            CheckSubject(uid, subject, recipient);
                        }
                        else
                            LogError("Unable to parse " + line);
                        continue;
                    }

                    if (line.StartsWith("error="))
                    {
                        int indexError = line.IndexOf("=") + 1;
                        var stError = line.Substring(indexError);
                        LogError("Download error: " + stError);
                        UpdateOutput(0, "Error: " + stError);
                        soFarSoGood = false;
                        continue;
                    }
                    UpdateOutput(1, "SERVER MSG: " + line);
                }
                // The count in mNumReports is shown only when no "error=" line appeared.
                if (soFarSoGood)
                    UpdateOutput(0, String.Format("{0} new reports(s) found", mNumReports));
            }
            return soFarSoGood;
        }

        private void LogSentHL7(string identifier,string performedDate,string provider, string patient,string exams, string requester)
        {
            // The database is closed in finally, so a failed insert does not leave it open.
            var stFilename = mBaseDir + Path.DirectorySeparatorChar + SecureInfo.SENT_HL7_LOG_DB;
            var db = new Database(stFilename);
            try
            {
                db.CreateRecord(identifier, performedDate, provider, patient, exams, requester);
            }
            finally
            {
                db.Close();
            }
        }
        
		public async Task<bool> DownloadMessages(int batchSize, bool firstBatch)
		{
		    // When disabled, the method returns false; the flag is saved as "1" only if the stored
		    // value was not already "1".
		    if (disabled)
		    {
                UpdateOutput(0, "This client has been marked as disabled and will not download results");
                if (((string) mSettingsFile["Disabled"] ?? "0") == "0")
                {
                    mSettingsFile.Add("Disabled", "1");
                    try
                    {
                        mSettingsFile.Save(
                            String.Format(
                                "Galvalor.net Secure Mail Client\n Saved by SchedulerService on {0}\nFor: Marking as client as disabled",
                                DateTime.Now));
                    }
                    catch (Exception e)
                    {
                        LogError(e.ToString());
                    }
                }
                return false;
            }

            // When the session is not disabled but the settings still hold "1", the flag is reset
            // to "0" and saved. A failed save is only logged.
            if (((string)mSettingsFile["Disabled"] ?? "0") == "1")
		    {
                mSettingsFile.Add("Disabled", "0");
                try
                {
                    mSettingsFile.Save(
                        String.Format(
                            "Galvalor.net Secure Mail Client\n Saved by SchedulerService on {0}\nFor: Marking as client as Enabled",
                            DateTime.Now));
                }
                catch (Exception e)
                {
                    LogError(e.ToString());
                }
            }

            if (mDnldReg && okayToContinue)
            {
                // The request is built before the keys are loaded, so the IDs it contains have
                // already left mReportHash if key loading then fails and false is returned.
                var values = GenerateDlndMessageNumbers(batchSize, firstBatch);
                var request = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(mHttPopURL, request);
                var responseString = await response.Content.ReadAsStringAsync();

                var stLine = string.Empty;
				bool boolKeepReading = false;
                bool boolEndReadingInfo  = false;

                string messageId = "";

                var strOutputString = new StringBuilder();

                try
                {
                    LoadEncryptionKeys();
                }
                catch (Exception e)
                {
                    LogError(e.ToString());
                    UpdateOutput(0, "Error loading encryptuion keys! Please re-run wizard");
                    return false;
                }

                var messageContent = string.Empty;

                if (mNumReports > 0)
                {
                    UpdateOutput(0, "Downloading reports");
                }

                using (StringReader sr = new StringReader(responseString))
                {
                    // The reply is scanned with a small state machine. Lines between "----- START
                    // UID<delim>" and "----- END UID<delim>" are collected into strOutputString.
                    // Lines after "----- INFO UID<delim>" are shown as server messages until an
                    // END line. The order of the checks in each pass decides which marker lines
                    // are kept.
                    while ((stLine = sr.ReadLine()) != null)
                    {
                        bool boolSkipExport = false;
						// The END line is handled before the append below, so it is never part of
						// the collected message; an END line outside a collected block is ignored
						// here.
						if ((stLine.IndexOf("----- END UID" + mDelimiter) == 0) && boolKeepReading)
						{
							boolKeepReading = false;
                            // Decrypt and print out to file
                            try
                            {
                                string stExportName = null;

                                // Each finished message goes down one of three paths. IDs in
                                // mReportSenderUpdateHash are failed. Disposition notifications
                                // are treated as receipts. Everything else is decrypted and
                                // exported.
                                if (mReportSenderUpdateHash.ContainsKey(messageId))
                                {
                                    boolSkipExport = true;
                                    UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                    UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                    UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                    UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                    mFailedHash[messageId] = "Do no use Scheduler Service with report sender";
                                }
                                else if (strOutputString.ToString().ToLower().Contains("content-type: message/disposition-notification"))
                                {
                                    boolSkipExport = true;
                                    ReportReceipt receipt = new ReportReceipt(strOutputString.ToString());
                                    // Only receipts whose original message ID begins with "<~H"
                                    // are accepted; they are marked exported and recorded as
                                    // received. Any other receipt is failed.
                                    if (receipt.GetOriginalMsgId.IndexOf("<~H", StringComparison.Ordinal) == 0)
                                    {
                                        mExportedHash[messageId] = "Exported";
                                        Database db = null;
                                        try
                                        {
                                            var filename = mBaseDir + Path.DirectorySeparatorChar + SecureInfo.SENT_HL7_LOG_DB;
                                            db = new Database(filename);
                                            // Ack is being sent for original message
                                            var returnReceiptMessage = "~H." + receipt.GetUniqueID + "." +
                                                                       receipt.GetDateStamp;

                                            long nTimeDisplayed;
                                            // If the displayed time is not numeric, the current
                                            // time written as a 14-digit yyyyMMddHHmmss number is
                                            // used instead.
                                            if (!long.TryParse(receipt.GetDateDisplayed, out nTimeDisplayed))
                                            {
                                                long.TryParse(DateTime.Now.ToString("yyyyMMddHHmmss"), out nTimeDisplayed);
                                            }

                                            db.SetReceived(returnReceiptMessage,nTimeDisplayed);
                                            db.Close ();
                                        } 
                                        catch (Exception e)
                                        {
                                            LogError ("Error updating db with hl7 received message");
                                            LogError (e.ToString ());
                                        }
                                        finally
                                        {
                                            // Close runs in finally as well, so it can be called
                                            // twice on the success path; when the constructor
                                            // threw, db is still null and the null check skips it.
                                            db?.Close ();
                                        }
                                    }
                                    else
                                    {
                                        UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                        UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                        UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                        UpdateOutput(0, "DO NOT USE THIS WITH REPORT SENDER");
                                        mFailedHash[messageId] = "Do no use Scheduler Service with report sender";
                                    }
                                }
                                else
                                {
                                    // messageContent is only assigned on this path; the receipt
                                    // and report-sender paths set boolSkipExport, so an earlier
                                    // message's content is never exported for them.
                                    messageContent = Decrypt(strOutputString.ToString());
                                }

                                if (!boolSkipExport)
                                {
                                    // A null or empty decryption result counts as a failed
                                    // decryption. A SaveReportException queues the message with
                                    // its text as the reason, so the save can be retried later.
                                    if (messageContent != null && messageContent.Length > 0)
                                    {
                                        try
                                        {
                                            // stExportName is always null here; how ExportFile
                                            // names the file is left to ExportFile.
                                            ExportFile(messageId, messageContent, stExportName);
                                            mExportedHash[messageId] = "Exported";
                                            UpdateOutput(1, "Saving message (uid: " + messageId + ")");
                                        }
                                        catch (SaveReportException saveException)
                                        {
                                            mQueuedHash[messageId] = saveException.Message;
                                            UpdateOutput(1, "Save failed: " + saveException.Message);
                                        }
                                    }
                                    else
                                    {
                                        mFailedHash[messageId] = "Failed Decryption";
                                        UpdateOutput(0, "Message: " + messageId + " failed decryption");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                mFailedHash[messageId] = "Failed decryption";
                                UpdateOutput(0, "Message: " + messageId + " failed decryption");
                                LogError(e.ToString());
                                LogError("while trying to decrypt msg_id: " + messageId);
                            }
						}
						// The append comes before the START check, so the START line itself is not
						// kept; the buffer is cleared right after, which also drops any block that
						// never reached its END line.
						if (boolKeepReading)
						{
							strOutputString.Append (stLine + "\n");
							UpdateOutput(10,"IN: " + stLine );
						}

                        var stReportStartString = "----- START UID" + mDelimiter;
                        if ((stLine.StartsWith(stReportStartString)))
						{
							boolKeepReading = true;
							strOutputString.Clear();
                            // Every digit run is matched and the last one wins; for example,
                            // "----- START UID|4711" gives messageId "4711".
                            foreach (Match m in rx.Matches(stLine))
                                messageId = m.ToString();
                        }

                        var stEndMessage = "----- END UID" + mDelimiter;
                        // The END check runs before the output below, so the END line closing an
                        // INFO block is not shown.
                        if (stLine.StartsWith(stEndMessage) && boolEndReadingInfo)
                        {
                            boolEndReadingInfo = false;
                        }

						if (boolEndReadingInfo) {
							UpdateOutput(1, "SERVER MSG: " + stLine);
						}

                        // The INFO marker is detected after the output step, so the marker line
                        // itself is not shown; only the lines after it are.
                        var stStartInfo = "----- INFO UID" + mDelimiter;
                        if (stLine.StartsWith(stStartInfo))
                        {
                            boolEndReadingInfo = true;
                        }
                    }
                }
            }
            return true;
		}

		public async Task<bool> DeleteMessages()
        {
            // Sends the IDs in mDeleteHash as "duid[]" and shows each reply line. It returns true
            // whatever the reply says, and does not clear mDeleteHash.
            var postValues = new List<KeyValuePair<string, string>>();
            postValues.Add(new KeyValuePair<string, string>("user", mUsername));
            postValues.Add(new KeyValuePair<string, string>("pass", mPassword));
            postValues.Add(new KeyValuePair<string, string>("action", dmString));
            if (mSessionID != null)
                postValues.Add(new KeyValuePair<string, string>("session", mSessionID));

            PopulatePostStrings("duid[]", mDeleteHash, postValues);

            var request = new FormUrlEncodedContent(postValues);
            var response = await client.PostAsync(mHttPopURL, request);
            var responseString = await response.Content.ReadAsStringAsync();

            using (StringReader sr = new StringReader(responseString))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    UpdateOutput(1, line);
                }
            }
            return true;
        }

        public async Task<bool> SendMessage(string recipient, string subject, string body, string msgId)
        {
            try
            {
                UpdateOutput(9, "Sending message (" + subject + ") to: " + recipient);
                var postValues = new List<KeyValuePair<string, string>>();
                postValues.Add(new KeyValuePair<string, string>("user", mUsername));
                postValues.Add(new KeyValuePair<string, string>("pass", mPassword));
                postValues.Add(new KeyValuePair<string, string>("action", mmString));
                postValues.Add(new KeyValuePair<string, string>("recipient", recipient));
                postValues.Add(new KeyValuePair<string, string>("subject", subject));
                postValues.Add(new KeyValuePair<string, string>("body", body));
                if (mSessionID != null)
                    postValues.Add(new KeyValuePair<string, string>("session", mSessionID));
                // A null msgId leaves out the "msg_id" field; SendExports passes its "~R." ID
                // here, while the other senders pass null.
                if (msgId != null)
                    postValues.Add(new KeyValuePair<string, string>("msg_id", msgId));

                var request = new FormUrlEncodedContent(postValues);
                var response = await client.PostAsync(mHttPopURL, request);
                var responseString = await response.Content.ReadAsStringAsync();

                using (StringReader sr = new StringReader(responseString))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        UpdateOutput(1, line);
                    }
                }
            }
            catch (Exception e)
            {
                LogError(e.ToString());
                return false;
            }
            return true;
        }

        public async Task<bool> SendOutBoxMsgs()
        {
			// Sends each file directly in mOutBox, without subfolders, to the KEYMASTER address,
			// using the file name in the subject. A file is deleted only after a successful send.
			// A failed send keeps the file and makes the result false, while a failed delete is
			// only logged.
			bool soFarSoGood = true;
            try {
                string[] fileEntries = Directory.GetFiles(mOutBox);

                foreach (string file in fileEntries) {

                    string subject = "OutBox Message - " + Path.GetFileName (file);
                    string body = File.ReadAllText (file);

                    string recipient = SecureInfo.KEYMASTER;

                    UpdateOutput (1, "Sending " + Path.GetFileName (file) + " to " + recipient);
                    if (await SendMessage (recipient, subject, body, null)) {
                        try {
                            File.Delete (file);
                        } catch (Exception e) {
                            LogError ("Error removing " + Path.GetFileName (file) + " from Outbox");
                            LogError(e.ToString ());
                        }
                    } else
                        soFarSoGood = false;
                }
            }
            catch (Exception e) {
                LogError (e.ToString ());
                soFarSoGood = false;
            }
            return soFarSoGood;
        }

        /// <summary>
        /// Sends all Hl7Acks in outbox, removes them if complete, else keeps them for reschedule
        /// </summary>
        /// <returns></returns>
        public async Task<bool> SendHL7Acks()
        {
            // Works the same way as SendOutBoxMsgs, but for the files in mHl7AckDir: the result is
            // false if any send fails or the directory cannot be read, and a failed delete is only
            // logged.
            var soFarSoGood = true;
            try
            {
                var fileEntries = Directory.GetFiles(mHl7AckDir);

                foreach (var file in fileEntries)
                {
                    var stSubject = "HL7 ACK - " + Path.GetFileName(file);
                    var stBody = File.ReadAllText(file);
                    
                    // These files will need to be deleted upon successful upload
                    UpdateOutput(1, "Sending " + Path.GetFileName(file) + " to " + SecureInfo.KEYMASTER);
                    if (await SendMessage(SecureInfo.KEYMASTER, stSubject, stBody, null))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            LogError("Error removing " + Path.GetFileName(file) + " from Outbox");
                            LogError(e.ToString());
                        }
                    }
                    else
                        soFarSoGood = false;
                }
            }
            catch (Exception e)
            {
                LogError(e.ToString());
                soFarSoGood = false;
            }
            return soFarSoGood;
        }
    }
}
