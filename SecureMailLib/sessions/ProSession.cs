/*
 * Base for a mail session that turns downloaded secure messages into report files. It sorts each
 * message by its subject, writes report and receipt content to the export or receipt directory,
 * and falls back to a local queue directory when export fails. The constructor works out every
 * path under the base directory once and truncates the run and error logs. CheckSubject files
 * message numbers into the protected hashtables and sets registration flags, while ExportFile and
 * ExportQueued save content and report failures through SaveReportException. UpdateOutput and
 * LogError append to log files and pass text to subscribers, and Encrypt loads the key rings on
 * first use.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using SecureMailLib.configuration;
using SecureMailLib.encryption;
using SecureMailLib.ReportMetaParsers;
using Logger;
using System.Collections.Generic;

namespace SecureMailLib.sessions
{
    /// <summary>
    /// Abstract, so only a derived session can be created; all directory fields are fixed at
    /// construction, while the hashtables and flags change as messages are classified and exported.
    /// </summary>
    abstract class ProSession
    {
        /// <summary>
        /// Always ends with the platform directory separator, because the constructor appends one
        /// when it is missing; every derived path is built by plain concatenation on this value.
        /// </summary>
        protected readonly String mBaseDir;
        /// <summary>
        /// The spool directory under the base directory, ending in a separator; QueueMessage writes
        /// here and IsQueued and ExportQueued look for files here.
        /// </summary>
        protected readonly String mQueueDir;

        /// <summary>
        /// Ends with a separator, like mBaseDir; exported reports and the numbered fallback names
        /// are built on it.
        /// </summary>
        protected readonly string mExportDir;
        protected int mTimeOut = SecureInfo.DEF_TIMEOUT;

        protected readonly string mPatchDirName;
        protected readonly string mOutBox;
        /// <summary>
        /// Stored exactly as passed, with no trailing separator added, unlike the base and export
        /// directories.
        /// </summary>
        protected readonly string mHl7AckDir;
        protected readonly string mStoreHashFileName;
        protected readonly string mPGPDir;
        protected readonly string mSecRingName;
        protected readonly string mPubRingName;
        protected readonly string mDirSeparator;
        protected readonly string mReceiptDir;

        /// <summary>
        /// Stays null until LoadEncryptionKeys runs; Encrypt triggers that load but Decrypt does
        /// not.
        /// </summary>
        BouncyCastleCrypt mCryptSession;

        /// <summary>
        /// Running counter used in report file names; ExportFile raises it past existing files and
        /// after each successful write, and QueueMessage raises it on every attempt, even one that
        /// returns false.
        /// </summary>
        int mSequenceNum;

        /// <summary>
        /// Counts the messages CheckSubject accepts as reports, sender address book updates or
        /// WHOAMI messages; disable, enable and unknown subjects do not change it.
        /// </summary>
        protected int mNumReports;

        private int mDebug;
        private string mOutput;
        /// <summary>
        /// Grows with each LogError call; every message is wrapped in newlines before it is
        /// appended.
        /// </summary>
        protected string mError;


        //We might get a whoami string... it makes the Whoami easier to parse if we handle it here:
        protected string mWhoamiString;

        //Message registration flags etc...
        protected bool mDnldReg = false;
        protected bool mWhoamiReg = false;
        protected string mUsername;
        protected bool mReportSenderUpdateReg = false;
        protected bool mDnldPatchReg = false;
        protected bool mNewCfgReg = false;
        protected bool mCheckFileReg = false;
        protected bool mRcvFileReg = false;
        protected bool mUpdaterReg = false;
        protected bool mIsError;
        bool mIsMac;


        protected bool mTimeOutReached;
        protected bool mConnectionMade;
        protected bool okayToContinue = true;
        /// <summary>
        /// Starts from the library default; SetForcedExtension only ever sets it to true, so
        /// nothing here turns forcing off again.
        /// </summary>
        private bool mUseForcedExt = SecureInfo.DEF_USE_FORCED_EXTENSION;
        private string mForcedExt = SecureInfo.DEF_FORCED_EXTENSION;

        /// <summary>
        /// Plain lists, so adding the same subscriber twice delivers each message to it twice.
        /// </summary>
        private readonly List<IMessageSubscriber> messageListnerQueue = new List<IMessageSubscriber>();
        private readonly List<IMessageSubscriber> errorListnerQueue = new List<IMessageSubscriber>();

        protected readonly string username;
        bool mPatDetailsAsFileName;

        #region message hashes
        //Some "hash" to store lists of Message-IDs etc.
        protected Hashtable mFileHash;
        /// <summary>
        /// Maps a message ID to the Unix time, in seconds, when ExportQueued failed to move that
        /// message's spooled file.
        /// </summary>
        protected Hashtable mTimeHash;
        protected Hashtable mMessageIDHash;
        protected Hashtable mWhoamiHash;
        protected Hashtable mReportSenderUpdateHash;
        protected Hashtable mExportedHash;
        protected Hashtable mBounceHash;
        protected Hashtable mQueuedHash;
        protected Hashtable mPatchHash;
        protected Hashtable mNewCfgHash;
        protected Hashtable mReportHash;
        /// <summary>
        /// The only public hashtable; every hashtable is created empty in the constructor.
        /// </summary>
        public Hashtable mFailedHash;
        protected Hashtable mCheckFileHash;
        protected Hashtable mRcvFileHash;
        protected Hashtable mUpdaterHash;
        protected Hashtable mDeleteHash;
        #endregion

        //set to true if we are disabled
        protected bool disabled = false;
        protected bool blUseSenderReceipts;
        protected bool triedTheBackupServer;
        protected bool blUseSenderLogging;

        /// <summary>
        /// True after a message whose subject starts with the disable subject, and false again
        /// after one that starts with the enable subject.
        /// </summary>
        public bool IsDisabled() { return disabled; }
        public int GetSequenceNum() { return mSequenceNum; }

        public String GetUsername() { return mUsername; }


        static readonly int WEEK = 604800;

        /// <summary>
        /// Builds every path from baseDir and username, resets the flags and text buffers,
        /// truncates both log files and then creates all hashtables empty.
        /// </summary>
        public ProSession(
                string baseDir,
                string exportDir,
                string hl7AckDir,
                int sequenceNum,
                string username)
        {

            mBaseDir = baseDir;
            // Normalising the trailing separator lets "C:\mail" and "C:\mail\" both produce
            // "C:\mail\" followed by the spool, outbox, receipt and crypto directory names.
            if (!mBaseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) mBaseDir += Path.DirectorySeparatorChar;

            mQueueDir = mBaseDir + SecureInfo.SPOOLDIR + Path.DirectorySeparatorChar;

            mExportDir = exportDir;
            if (!mExportDir.EndsWith(Path.DirectorySeparatorChar.ToString())) mExportDir += Path.DirectorySeparatorChar;

            mStoreHashFileName = mQueueDir + SecureInfo.STOREFILE;

            mOutBox = mBaseDir + SecureInfo.OUTBOXDIR + Path.DirectorySeparatorChar;
            mReceiptDir = mBaseDir + SecureInfo.RECEIPT_DIR_NAME + Path.DirectorySeparatorChar;


            mPGPDir = mBaseDir + SecureInfo.CRYPTODIR + Path.DirectorySeparatorChar;
            // Both key ring names depend on the username, so each user gets their own secret and
            // public ring files inside the crypto directory.
            mSecRingName = mPGPDir + SecureInfo.SECRINGNAME(username);
            mPubRingName = mPGPDir + SecureInfo.PUBRINGNAME(username);

            mHl7AckDir = hl7AckDir;

            mSequenceNum = sequenceNum;
            mNumReports = 0;

            mUsername = username;

            mDnldReg = false;
            mWhoamiReg = false;
            mCheckFileReg = false;
            mRcvFileReg = false;
            mUpdaterReg = false;

            mDnldPatchReg = false;
            mNewCfgReg = false;

            mIsError = false;

            mWhoamiString = "";

            mOutput = "";
            mError = "";

            // Runs before the hashtables exist; this is harmless, because CreateLogFiles and
            // LogError only touch the subscriber lists, which are field initialisers, and the log
            // files.
            CreateLogFiles();

            mFileHash = new Hashtable();
            mTimeHash = new Hashtable();
            mMessageIDHash = new Hashtable();
            mWhoamiHash = new Hashtable();
            mReportSenderUpdateHash = new Hashtable();
            mCheckFileHash = new Hashtable();
            mRcvFileHash = new Hashtable();
            mUpdaterHash = new Hashtable();
            mExportedHash = new Hashtable();
            mDeleteHash = new Hashtable();
            mBounceHash = new Hashtable();
            mQueuedHash = new Hashtable();
            mPatchHash = new Hashtable();
            mNewCfgHash = new Hashtable();
            mReportHash = new Hashtable();
            mFailedHash = new Hashtable();
        }


        protected string Decrypt(string cipherText)
        {
            // Uses the crypt session as it is, so keys must already have been loaded through
            // Encrypt or LoadEncryptionKeys.
            return mCryptSession.Decrypt(cipherText);
        }

        protected string Encrypt(string stPubKey, string stText)
        {
            // Keys are loaded lazily, and only on the first encryption.
            if (mCryptSession == null) LoadEncryptionKeys();

            return mCryptSession.Encrypt(stPubKey, stText);
        }

        bool keysLoaded;

        protected void LoadEncryptionKeys()
        {
            // The keysLoaded flag makes repeated calls cheap: the key rings are read only the
            // first time.
            if (!keysLoaded)
            {
                mCryptSession = new BouncyCastleCrypt
                (
                    mSecRingName, mPubRingName
                );

                keysLoaded = true;
            }
        }

        /// <summary>
        /// Register for handling message dowmloaded events
        /// </summary>
        /// <param name="callback">Object implementing the IMessageSubscriber interface</param>
        public void SubscribeToMessage(IMessageSubscriber callback)
        {
            // Subscribers are kept in call order, and UpdateOutput and LogError notify them in
            // that order.
            messageListnerQueue.Add(callback);
        }

        /// <summary>
        /// Register for handling error events
        /// </summary>
        /// <param name="callback">Object implementing the IMessageSubscriber interface</param>
        public void SubscribeToError(IMessageSubscriber callback)
        {
            errorListnerQueue.Add(callback);
        }

        /// <summary>
        /// Unregister from handing message dowmloaded events
        /// </summary>
        /// <param name="callback">Object implementing the IMessageSubscriber interface</param>
        public void UnSubscribeToMessage(IMessageSubscriber callback)
        {
            // List.Remove drops only the first matching entry, so a subscriber added twice needs
            // two removals.
            messageListnerQueue.Remove(callback);
        }

        /// <summary>
        /// Unregister from handing ERROR events
        /// </summary>
        /// <param name="callback">Object implementing the IMessageSubscriber interface</param>
        public void UnSubscribeToError(IMessageSubscriber callback)
        {
            errorListnerQueue.Remove(callback);
        }

        /// <summary>
        /// Cleares all message handler and error handler registrations
        /// </summary>
        public void ClearSubscribers()
        {
            errorListnerQueue.Clear();
            messageListnerQueue.Clear();
        }

        /// <summary>
        /// Will alter the extenstion given to report files on export.
        /// Leave unset to preserve original extension.
        /// </summary>
        /// <param name="forcedExt">Alternative extension</param>
        public void SetForcedExtension(String forcedExt)
        {
            // The value is always stored, but only a non-empty value switches forcing on; a later
            // null or empty call keeps mUseForcedExt as it was and stores the empty value.
            mForcedExt = forcedExt;

            if (mForcedExt != null && mForcedExt.Length > 0)
                mUseForcedExt = true;
        }

        public void SetPatientInfoAsFileName(bool usePatInfo)
        {
            // When true, ExportFile builds names from the parsed patient, date and test for PIT
            // and HL7 content instead of using only the sequence number.
            this.mPatDetailsAsFileName = usePatInfo;
        }

        protected void ResendAsciiKey()
        {
            // mOutBox already ends with a separator, so this path carries a second one before the
            // public ring file name.
            String toName = mOutBox + Path.DirectorySeparatorChar + SecureInfo.PUBRINGNAME(mUsername);
            Console.WriteLine("Ascii saved to: " + mOutBox);
            // File.Copy without an overwrite flag throws if the destination file already exists.
            File.Copy(mPubRingName, toName);
        }

        /// <summary>
        /// When we get a response to a WHOAMI message - this is the ascii string we get back
        /// </summary>
        /// <param name="whoamiString">
        /// Raw ascii key data
        /// </param>
        public void SetWhoAmIString(string whoamiString, bool append)
        {
            // Lets a reply arrive in pieces: the first piece is passed with append false to clear
            // old text, and later pieces are passed with append true.
            if (!append) mWhoamiString = "";
            mWhoamiString += whoamiString;
        }


        /// <summary>
        /// Appends a delimited entry describing a received report to the report log
        /// </summary>
        protected void ReportLogEntry
        (
            string referrer,
            string patient,
            string testName,
            string performedDate,
            string provider,
            int runNumber
        )

        {
            // Each field, including the last, is followed by the delimiter, so the line ends with
            // a delimiter before the newline.
            String entry = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + SecureInfo.REPORT_LOG_DELIMITER;

            entry += "Referrer: " + referrer + SecureInfo.REPORT_LOG_DELIMITER;
            entry += "Patient: " + patient + SecureInfo.REPORT_LOG_DELIMITER;
            entry += "Test: " + testName + SecureInfo.REPORT_LOG_DELIMITER;
            entry += "Performed: " + performedDate + SecureInfo.REPORT_LOG_DELIMITER;
            entry += "Provider: " + provider + SecureInfo.REPORT_LOG_DELIMITER;
            entry += "RunNumber: " + runNumber + SecureInfo.REPORT_LOG_DELIMITER;
            entry += "Username: " + mUsername + SecureInfo.REPORT_LOG_DELIMITER;

            try
            {
                // The report log sits directly in the base directory, and AppendText creates it if
                // it is absent.
                using (StreamWriter sw = File.AppendText(
                        mBaseDir
                                + SecureInfo.REPORT_LOG_NAME))
                {
                    sw.WriteLine(entry);
                }
            }
            catch (Exception ex)
            {
                // A failed write is reported through LogError instead of being thrown, so a bad
                // log never stops an export.
                LogError(ex.ToString());
            }
        }


        /// <summary>
        /// Pass messages to this function to update the main output (from the function in the session)
        /// </summary>
        /// <param name="outputMessage">Message to print (if appropriate)</param>
        public void UpdateOutput(int level, string outputMessage)
        {
            // Subscribers see a message only when its level is at most mDebug, so level 0 messages
            // pass at the default setting and higher levels need a larger mDebug.
            if (mDebug >= level)
            {
                foreach
                (
                    IMessageSubscriber listener
                                in messageListnerQueue
                )

                {
                    listener.HandleMessage(level, outputMessage);
                }
            }

            try
            {
                // The log file gets every message, whatever its level, with millisecond
                // timestamps.
                using (StreamWriter sw = File.AppendText(
                        mBaseDir + "lastrun_service.log"))
                {
                    sw.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff") + " " + level + ": " + outputMessage);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        public void LogError(string outputMessage)
        {
            // Error subscribers are told before mIsError and mError change.
            foreach(var listener in errorListnerQueue)
            {
                listener.HandleError(outputMessage);
            }

            mIsError = true;
            mError += Environment.NewLine + outputMessage + Environment.NewLine;
            try
            {
                using (StreamWriter sw = File.AppendText(
                     mBaseDir + "error_service.log"))
                {
                    sw.WriteLine(outputMessage);
                }
            }
            catch (Exception ex)
            {
                // When the error log itself cannot be written, both the failure and the original
                // message go to standard error, so LogError never calls itself.
                Console.Error.WriteLine(ex.ToString());
                Console.Error.WriteLine("While trying to log the following Error: ");
                Console.Error.WriteLine(outputMessage);
            }
        }

        /// <summary>
        /// Writes content to a file in the spool directory and returns true only when the file was
        /// new and the write succeeded; an existing file or any exception gives false.
        /// </summary>
        private bool QueueMessage(string uid, string content, string myName)
        {
            try
            {
                //Default extensions
                string ext = SecureInfo.TXT_EXTENSION;

                //but be smart...

                if (content.StartsWith("001 "))
                    ext = SecureInfo.PIT_EXTENSION;

                // Checked after the PIT prefix, so HL7 wins only for content that starts with
                // "MSH|"; a forced extension overrides both.
                if (content.StartsWith("MSH|"))
                    ext = SecureInfo.HL7_EXTENSION;

                //Override the above if we want to.
                if (mUseForcedExt) ext = mForcedExt;

                String fileName;

                // Receipts are named by myName with the receipt extension; reports use the prefix
                // and the current sequence number.
                if (myName == null)
                {
                    fileName = mQueueDir
                            + SecureInfo.REPORT_PREFIX
                            + mSequenceNum + "." + ext;
                }
                else
                {
                    fileName = mQueueDir
                            + myName + "." + SecureInfo.RECEIPT_EXTENSION;
                }

                // Raised before the existence check, so the next report attempt gets a new number
                // even when this one is rejected.
                mSequenceNum++;

                if (File.Exists(fileName)) return false;

                using (StreamWriter sw = new StreamWriter(fileName))
                {
                    sw.Write(content);
                }
                UpdateOutput(0, "Message " + uid + " queued locally (can't write to save path)");
                LogError("Message " + uid + " queued locally");
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return false;
            }

            return true;
        }


        /// <summary>
        /// Tests writability by creating and deleting a randomly named file; any exception, such as
        /// a missing directory or denied access, gives false.
        /// </summary>
        public static bool CheckDirWritable(string path)
        {
            String randomName = Path.GetRandomFileName();

            try
            {
                // Dispose closes the handle at once so the following delete can succeed.
                File.Create(path + Path.DirectorySeparatorChar + randomName).Dispose();
                File.Delete(path + Path.DirectorySeparatorChar + randomName);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Picks the file type from the content prefix, logs report details, chooses a target name
        /// and writes the content there. If the target exists or the write fails it tries the spool
        /// queue and always throws SaveReportException: "client:" means the content was queued,
        /// "server:" means queueing failed too.
        /// </summary>
        protected void ExportFile(string uid, string content, string myName)
        {
            string ext;
            PitParser pitParse = null;

            if (content.StartsWith("001 "))
            {
                ext = SecureInfo.PIT_EXTENSION;
                // PIT content starts with "001 "; the parser supplies the fields for the report
                // log and, optionally, for the file name.
                pitParse = new PitParser(content);

                UpdateOutput(0, "Received report from " + pitParse.getProvider());

                ReportLogEntry
                (
                    pitParse.getReferrer(),
                    pitParse.getPatient(),
                    pitParse.getTestName(),
                    pitParse.getPerformedDate(),
                    pitParse.getProvider(),
                    pitParse.getRunNumber()
                );
            }
            else if (content.StartsWith("MSH|"))
            {
                ext = SecureInfo.HL7_EXTENSION;
                HL7Parser hl7Parse = new HL7Parser(content);
                // Keeping the HL7 parser in pitParse works because HL7Parser is assignable to
                // PitParser, so both formats can use patient details in file names.
                pitParse = hl7Parse;
                ReportLogEntry
                (
                    hl7Parse.getReferrer(),
                    hl7Parse.getPatient(),
                    hl7Parse.getTestName(),
                    hl7Parse.getPerformedDate(),
                    hl7Parse.getProvider(),
                    hl7Parse.getRunNumber()
                );

                UpdateOutput(0, "Received HL7 result from " + hl7Parse.getProvider());
            }
            else
            {
                ext = SecureInfo.TXT_EXTENSION;
            }

            //Override the above if we want to
            if (mUseForcedExt) ext = mForcedExt;

            String exportFile;

            if (myName != null)
            {
                // Receipts go to the receipt directory under their own name, and the sequence
                // number is not used.
                exportFile = mReceiptDir
                    + myName + "." + SecureInfo.RECEIPT_EXTENSION;
            }
            else if (this.mPatDetailsAsFileName && pitParse != null)
            {
                char[] invalidChars = Path.GetInvalidFileNameChars();

                // Splitting on invalid file name characters and joining with "_" turns
                // "Smith/John" into "Smith_John"; runs of invalid characters leave no empty parts,
                // and trailing dots are trimmed.
                var patientName = String.Join("_", pitParse.getPatient().Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
                var testName = String.Join("_", pitParse.getTestName().Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
                // Date parts are joined with "-", so date separators that are invalid in file
                // names become hyphens.
                var reportDate = String.Join("-", pitParse.getPerformedDate().Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');

                // The name takes the form prefix, sequence number, patient, date, test and
                // extension, separated by spaces; no search for a free number is made here.
                exportFile = String.Format("{0}{1}{2} {3} {4} {5}.{6}", 
                    mExportDir,
                    SecureInfo.REPORT_PREFIX,
                    mSequenceNum,
                    patientName,
                    reportDate,
                    testName,
                    ext);
            }
            else
            {
                exportFile = mExportDir + SecureInfo.REPORT_PREFIX + mSequenceNum + "." + ext;

                // Moves past numbers already in use: with files for 5 and 6 present and
                // mSequenceNum at 5, the loop stops at 7.
                while (File.Exists(exportFile))
                {
                    // Caps the search, so once the counter reaches 10000 an existing file is left
                    // in place and the conflict branch below queues the message instead.
                    if (mSequenceNum >= 10000) break;

                    mSequenceNum++;

                    exportFile = mExportDir
                        + SecureInfo.REPORT_PREFIX
                        + mSequenceNum + "." + ext;
                }
            }


            // An existing target is never overwritten; the content goes to the spool queue
            // instead.
            if (File.Exists(exportFile))
            {
                if (QueueMessage(uid, content, myName))
                {
                    UpdateOutput(0, "Queueing message locally");
                    LogError("Error saving message " + uid +
                            ": " + exportFile +
                            " already exists");

                    // Thrown even though queueing worked, so callers learn that the message was
                    // saved only locally.
                    throw new SaveReportException("client: "
                                + exportFile + " already exists [haven't imported for a while?]");
                }
                else
                {
                    UpdateOutput(0, "Error saving message");
                    LogError("Error trying to queue message " + uid + ": a "
                        + Path.GetFileName(exportFile)
                        + " already lives in the queue");

                    string queueProblem;

                    // Works out why queueing failed: a missing spool directory, an unwritable one,
                    // or otherwise a file with the same name already there.
                    if (!Directory.Exists(mQueueDir))
                    {
                        queueProblem = mQueueDir + " is not present!";
                    }
                    else if (!CheckDirWritable(mQueueDir))
                    {
                        queueProblem = mQueueDir + " exists but I can't write to it!";
                    }
                    else
                    {
                        queueProblem = "a report named " + Path.GetFileName(exportFile) + " is already in the queue";
                    }

                    throw new SaveReportException("server: " + queueProblem);
                }
            }

            try
            {
                // StreamWriter creates or overwrites the file; a failure here falls through to the
                // same queue fallback.
                using (StreamWriter sw = new StreamWriter(exportFile))
                {
                    sw.Write(content);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());

                if (QueueMessage(uid, content, myName))
                {
                    string exportProblem;

                    // Separates a missing export directory from one that exists but cannot be
                    // written to, for the message in the exception.
                    if (!Directory.Exists(mExportDir))
                    {
                        exportProblem = mExportDir + " does not exist";
                    }
                    else
                    {
                        exportProblem = mExportDir + " exists but cannot be written to";
                    }

                    UpdateOutput(0, "Queueing message locally");
                    LogError("Error saving message " + uid
                                    + ": " + exportProblem);

                    throw new SaveReportException("client: " + exportProblem);
                }
                else
                {
                    UpdateOutput(0, "Error saving message");
                    LogError("Error trying to queue message " + uid + ": a "
                        + Path.GetFileName(exportFile)
                        + " already lives in the queue");

                    string queueProblem;

                    if (!Directory.Exists(mQueueDir))
                    {
                        queueProblem = mQueueDir + " is not present!";
                    }
                    else if (!CheckDirWritable(mQueueDir))
                    {
                        queueProblem = mQueueDir + " exists but I can't write to it!";
                    }
                    else
                    {
                        queueProblem = "a report named " + Path.GetFileName(exportFile) + " is already in the queue";
                    }

                    throw new SaveReportException("server: " + queueProblem);
                }
            }

            // Reached only after a successful write, so numbers consumed by failed exports are not
            // taken again here.
            mSequenceNum++;

            UpdateOutput(0, "Report saved");
        }

        /// <summary>
        /// Works out how many reports are stacked up waitng to be exported...
        /// </summary>
        /// <returns>The number of reports we still have to get</returns>
        public int GetRemainingReportCount()
        {
            // Counts entries CheckSubject added to mReportHash, which covers reports, receipts,
            // HL7 results and sender address book updates that were not already queued.
            return mReportHash.Count;
        }

        /// <summary>
        /// Sorts one mailbox message by its lower-cased subject into the hashtables and flags.
        /// Hashtable.Add throws ArgumentException when the same messageNumber is added to one table
        /// twice.
        /// </summary>
        protected void CheckSubject(string messageNumber, string subject, string messageID)
        {
            // Report, receipt and HL7 subjects are checked first, so such a subject never reaches
            // the update, WHOAMI, disable or enable checks.
            if (subject.ToLower().Contains(SecureInfo.REPORT_SUBJECT) || subject.ToLower().Contains(SecureInfo.RECEIPT_SUBJECT) || subject.ToLower().Contains(SecureInfo.HL7_SUBJECT))
            {
                mMessageIDHash.Add(messageNumber, messageID);

                if (subject.ToLower().Contains(SecureInfo.REPORT_SUBJECT) || subject.ToLower().Contains(SecureInfo.HL7_SUBJECT))
                {
                    UpdateOutput(0, messageNumber + " is a REPORT");
                }
                else
                {
                    UpdateOutput(0, messageNumber + " is a RECEIPT");
                }

                // A message whose file is still in the spool directory is moved from there and not
                // downloaded again.
                if (IsQueued(messageID))
                {
                    UpdateOutput(1, "We already have " + messageNumber + ". I'll try and move it");
                    try
                    {
                        ExportQueued(messageID);
                        UpdateOutput(0, "Moved previously spooled report (" + messageNumber + ") to " + mExportDir);
                        mExportedHash.Add(messageNumber, messageID);
                    }
                    catch (SaveReportException srex)
                    {
                        UpdateOutput(0, "Couldn't save previously spooled message " + messageNumber);
                        LogError("Error exporting previously spooled report (" + messageNumber + ") on " + srex.Message);
                        // The failure text is stored under the message number, so the reason stays
                        // with the message.
                        mQueuedHash.Add(messageNumber, srex.Message);
                    }
                }
                else
                {
                    // New reports are recorded for download and the download flag is set.
                    mReportHash.Add(messageNumber, messageID);
                    mDnldReg = true;
                    mNumReports++;
                }
            }
            else
            {
                // Sender address book updates are downloaded like reports and also recorded in
                // their own table.
                if (subject.ToLower().Contains(SecureInfo.REPORT_SENDER_UPDATE_SUBJECT))
                {
                    UpdateOutput(0, messageNumber + "is a Report Sender Address Book Update");
                    mReportSenderUpdateReg = true;
                    mReportSenderUpdateHash.Add(messageNumber, messageID);
                    mDnldReg = true;
                    mReportHash.Add(messageNumber, messageID);
                    mNumReports++;
                }
                else
                {
                    //now, a possible WhoAmI message...
                    if (subject.ToLower().Contains(SecureInfo.WHOAMI_SUBJECT))
                    {
                        UpdateOutput(0, messageNumber + " is a WHOAMI");
                        mWhoamiReg = true;
                        // WHOAMI messages are marked for deletion, not download, but still count
                        // toward mNumReports.
                        mDeleteHash.Add(messageNumber, messageID);
                        mNumReports++;
                    }
                    else
                    {
                        // Disable and enable need the subject to start with their text, while the
                        // other types only need it to appear somewhere.
                        if (subject.ToLower().StartsWith(SecureInfo.DISABLE_SUBJECT))
                        {

                            UpdateOutput(0, messageNumber + " is a Disable Message");
                            mDeleteHash.Add(messageNumber, messageID);
                            disabled = true;

                        }
                        else
                        {
                            if (subject.ToLower().StartsWith(SecureInfo.ENABLE_SUBJECT))
                            {

                                UpdateOutput(0, messageNumber + " is a Enable Message");
                                mDeleteHash.Add(messageNumber, messageID);
                                disabled = false;

                            }
                            else
                            {
                                UpdateOutput(1, messageNumber + " is not a known message type!");
                                // Unknown subjects are recorded for bouncing, logged as errors,
                                // and set the download flag.
                                mBounceHash.Add(messageNumber, messageID);

                                LogError("Message " + messageID + " in my mailbox has wrong subject: '" + subject + "'.");

                                mDnldReg = true; //just delete this one... (we don't want to download it)
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opening these writers without append truncates both logs, so each new session starts
        /// them fresh with a header line.
        /// </summary>
        private void CreateLogFiles()
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(
                        mBaseDir + "lastrun_service.log"))
                {
                    sw.WriteLine("Last run on: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                }

                using (StreamWriter sw = new StreamWriter(
                        mBaseDir + "error_service.log"))
                {
                    sw.WriteLine("Errors from: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// True only when mFileHash maps the ID to a file name that still exists in the spool
        /// directory; a stale mapping is removed, so the next call returns false at once.
        /// </summary>
        private bool IsQueued(string messageID)
        {
            if ((mFileHash.ContainsKey(messageID)))
            {
                // With a null mapped value, the ?. operator leaves only the spool directory path,
                // so File.Exists is false and the entry is removed.
                if (!File.Exists(mQueueDir + mFileHash[messageID]?.ToString()))
                {
                    //export file has been removed, so remove hash entry
                    mFileHash.Remove(messageID);
                    return false;
                }
                else return true;
            }
            else return false;
        }

        /// <summary>
        /// Moves a spooled file to the export directory, or to the receipt directory for receipt
        /// names, and removes its mFileHash entry only after the move works.
        /// </summary>
        private void ExportQueued(string messageID)
        {
            String queueName = mQueueDir + mFileHash[messageID]?.ToString();
            String exportName = mExportDir + mFileHash[messageID]?.ToString();
            // Upper-casing lets a lower-case receipt extension on the spooled file still send it
            // to the receipt directory.
            if (queueName.ToUpper().EndsWith(SecureInfo.RECEIPT_EXTENSION))
            {
                exportName = mReceiptDir + mFileHash[messageID]?.ToString();
            }
            try
            {
                File.Move(queueName, exportName);
                mFileHash.Remove(messageID);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());

                // Seconds since the Unix epoch in UTC, recorded in mTimeHash as the time the move
                // failed.
                int jetzt = (int)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);

                // Hashtable.Add throws if this ID already has a failure time, and that exception
                // replaces the SaveReportException below.
                mTimeHash.Add(messageID, jetzt);

                // The checks go from most to least specific: an existing target, then a missing
                // export directory, then an export directory that exists but cannot be written to.
                if (File.Exists(exportName))
                {
                    throw new SaveReportException("client: "
                                + exportName + " already exists [haven't imported for a while?]");
                }

                if (!Directory.Exists(mExportDir))
                {
                    throw new SaveReportException("client: Cannot access " + mExportDir + " [does it exist? Is it connected?]");
                }

                throw new SaveReportException("client: Cannot copy file for " + messageID
                    + " [" + mExportDir + " is there, I just can't write to it!]");
            }
        }
    }
}
