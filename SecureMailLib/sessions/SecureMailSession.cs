/*
 * Builds one HTTPOP session per configured user from a settings file and a separate sequence file,
 * runs each session's mail cycle in turn, and saves the updated sequence numbers. The constructor
 * loads both files and calls SetTransport, which creates the sessions. Subscribers added through
 * the Subscribe methods therefore reach only sessions already in httpPopSessions. StartSessions
 * reads the shared options, awaits each session's steps in a fixed order and records its sequence
 * number. It writes the sequence file once, after all sessions finish.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

using Logger;
using SecureMailLib.configuration;
using SecureMailConfiguration;

namespace SecureMailLib.sessions
{
    public class SecureMailSession
    {
        private const int HTTPOP = 1;
        private const int POP = 2;
        /// <summary>
        /// Bar-separated lists of setting keys handed to CheckSettings; HTTPOP is checked against
        /// DEFSET plus HTTPOPSET.
        /// </summary>
        private static readonly string DEFSET = "Username|BaseDir|Password|SavePath|Lag|Debug|SequenceNumber|Timeout";
        private static readonly string HTTPOPSET = "ProxyHost|ProxyPort";
        private static readonly string POPSET = "PopUser|SmtpHost|SmtpPort|PopHost|PopPort";
        
        private SettingsFile mSettingsFile;
        /// <summary>
        /// Holds per-user sequence numbers. StartSessions saves only this file, so the main
        /// settings file is left as loaded.
        /// </summary>
        private SettingsFile mSequenceFile;
        private int mTransport;

        /// <summary>
        /// Filled only by SetTransport: the main user first, then any extra users in parser order.
        /// </summary>
        private List<HttpopSession> httpPopSessions = new List<HttpopSession>();

        public SecureMailSession(String settingsFileName, String sequenceFile, String logFile)
        {
            // The log path travels through AppDomain data so Initialise can read it. The
            // two-argument constructor uses any path an earlier instance stored in the same
            // AppDomain.
            AppDomain.CurrentDomain.SetData("LogFile", logFile);
            Initialise(settingsFileName, sequenceFile);
        }

        public SecureMailSession(String settingsFileName, String sequenceFile)
        {
            Initialise(settingsFileName, sequenceFile);
        }

        private void Initialise(String settingsFileName, String sequenceFile)
        {
            mSettingsFile = new SettingsFile(settingsFileName);
            // A settings file that fails to load throws out of the constructor. A sequence file
            // that fails is ignored, and because SetTransport reads it inside try blocks, the
            // settings values stand.
            mSettingsFile.Load();

            mSequenceFile = new SettingsFile(sequenceFile);
            try
            {
                mSequenceFile.Load();
            }
            catch (Exception)
            {
            }

            

            // This must come before the subscriptions below, because SetTransport is what fills
            // httpPopSessions.
            SetTransport((String)mSettingsFile["Transport"]);

            String lLogFile = (String)AppDomain.CurrentDomain.GetData("LogFile");
            if (lLogFile != null)
            {
                // One handler receives both errors and messages from every session created so far.
                MessageHandler handler = new MessageHandler(new Logger.Logger(lLogFile));
                SubscribeToErrors(handler);
                SubscribeToMessagers(handler);
            }
        }

        /// <summary>
        /// Affects only the sessions present when called.
        /// </summary>
        public void SubscribeToMessagers(IMessageSubscriber callback)
        {

            foreach(HttpopSession lSession in httpPopSessions)
            {
                lSession.SubscribeToMessage(callback);
            }
        }

        public void SubscribeToErrors(IMessageSubscriber callback)
        {
            foreach(HttpopSession lSession in httpPopSessions)
            {
                lSession.SubscribeToError(callback);
            }
        }

        public void UnSubscribeToErrors(IMessageSubscriber callback)
        {
            foreach(HttpopSession lSession in httpPopSessions)
            {
                lSession.UnSubscribeToError(callback);
            }
        }

        public void UnSubscribeToMessagers(IMessageSubscriber callback)
        {
            foreach (HttpopSession lSession in httpPopSessions)
            {
                lSession.UnSubscribeToMessage(callback);
            }
        }

        public async Task StartSessions()
        {
            bool lUseForce = SecureInfo.DEF_USE_FORCED_EXTENSION;
            String lForcedExt = (String)mSettingsFile["ForcedExt"];

            // ForcedExt is considered only when non-empty. Otherwise the SecureInfo default flag
            // is kept, and if that default is true SetForcedExtension still receives the missing
            // or empty value.
            if(lForcedExt != null && lForcedExt.Length > 0)
            {
                String lSetting = (String)mSettingsFile["UseForcedExt"];
                int lUseForceInt = 0;

                // "1" turns forcing on and other integers keep the default. Non-numeric text is
                // read as a bool, and text that is neither, such as "yes", sets the flag to false
                // because TryParse writes false on failure.
                if (int.TryParse(lSetting, out lUseForceInt))
                {
                    if(lUseForceInt == 1)
                    {
                        lUseForce = true;
                    }
                }
                else
                    bool.TryParse(lSetting, out lUseForce);
            }
            switch(mTransport)
            {
                case HTTPOP: 
                    foreach(HttpopSession lSession in httpPopSessions)
                    {
                        int lChunk = 0;
                        try
                        {
                            // A missing or non-numeric ChunkSize leaves 0, which is passed to
                            // DownloadMessages.
                            lChunk = Int32.Parse((String)mSettingsFile["ChunkSize"]);
                        }
                        catch
                        {
                        
                        }

                        if(lUseForce)
                            lSession.SetForcedExtension(lForcedExt);

                        /**
                         * check to see if the save name needs to be with patient details
                         **/
                        bool lUseSaveNameWithPatientDetails = false;
                        int lTempUseSaveNameWithPatientDetails = 0;
                        String lTempSaveNameWithPatientDetails = (String)mSettingsFile["SaveNameWithPatientDetails"];
                        // Same rule as UseForcedExt: "1" or "true" in any case turns on
                        // patient-detail file names, and anything else leaves them off.
                        if(Int32.TryParse(lTempSaveNameWithPatientDetails, out lTempUseSaveNameWithPatientDetails))
                        {
                            if (lTempUseSaveNameWithPatientDetails == 1)
                            {
                                lUseSaveNameWithPatientDetails = true;
                            }
                        }
                        else
                        {
                            Boolean.TryParse(lTempSaveNameWithPatientDetails, out lUseSaveNameWithPatientDetails);
                        }

                        lSession.SetPatientInfoAsFileName(lUseSaveNameWithPatientDetails);

                        // Steps are awaited one after another, and each session completes before
                        // the next user's begins. Download comes before the HL7 acknowledgements,
                        // exports and deletion, and status is sent last.
                        await lSession.ListMessages();
                        await lSession.DownloadMessages(lChunk, true);
                        if (lSession.GetRemainingReportCount() > 0)
                        {
                            lSession.IsDisabled();
                        }
                        lSession.SendWhoAmI();
                        await lSession.SendHL7Acks();
                        await lSession.SendExports();
                        await lSession.DeleteMessages();
                        await lSession.SendOutBoxMsgs();
                        await lSession.SendStatus();

                        int lSequenceNumber = lSession.GetSequenceNum();

                        // Only the value written to the sequence file is reset here; the session's
                        // own counter is left alone.
                        if (lSequenceNumber > SecureInfo.MAX_SEQUENCE_NUMBER)
                        {
                            lSequenceNumber = SecureInfo.DEF_SEQUENCE_NUMBER;
                        }
                        lSession.ClearSubscribers();
                        
                        // Keyed by user name, matching the SequenceNumber_ keys SetTransport reads
                        // on the next start.
                        mSequenceFile["SequenceNumber_" + lSession.GetUsername()] = lSequenceNumber.ToString();
                    }

                    try
                    {
                        String lDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                        // Written once after every session has run, with the header and current
                        // local time passed to Save.
                        this.mSequenceFile.Save("Galvalor.Net Secure Email Configuration\n#Last Updated: " + lDateTime);
                    }
                    catch (Exception e)
                    {
                        // First cannot fail here, because SetTransport always adds the main user's
                        // session before any extra users.
                        httpPopSessions.First().UpdateOutput(0, "Error saving the configuration file!");
                        httpPopSessions.First().LogError(e.ToString());
                    }

                    break;

                default:
                    break;
            }
        }

        private void SetTransport(String transportMethod)
        {
            // Matching is case-insensitive, and a null Transport setting compares as null, so
            // anything other than httpop throws NoSuchTransportException.
            if (transportMethod?.ToLower() == "httpop")
            {
                mTransport = HTTPOP;
                mSettingsFile.CheckSettings(DEFSET + "|" + HTTPOPSET);
 
                int lSequenceNum;
                //settings
                String lUsername = (String)mSettingsFile["Username"];
                String lPassword = (String)mSettingsFile["Password"];

                String lBaseDir = (String)mSettingsFile["BaseDir"];
                // A per-user SavePath_ key wins over the general SavePath.
                String lSavePath = (String)mSettingsFile["SavePath_" + lUsername] ?? (String)mSettingsFile["SavePath"];

                String lHL7AckDir = (String)mSettingsFile["HL7AckDir"];
                String lHttPopURL = (String)mSettingsFile["HttPopURL"] ?? SecureInfo.HTTPOP_URL;
                String lMulitpleUsers = (String)mSettingsFile["MultipleUsers"];
                MultiUserParser lMultiParser = null;

                bool lForceUserSavePath = mSettingsFile.ShouldForceUserSavePath();

                // Forcing overrides both: SavePath "Reports" with user "u1" gives "Reports_u1".
                if (lForceUserSavePath)
                {
                    lSavePath = (String)mSettingsFile["SavePath"] + "_" + lUsername;
                }

                // With MultipleUsers absent or "0", only the main user gets a session.
                if (lMulitpleUsers != null && lMulitpleUsers != "0")
                {
                    lMultiParser = new MultiUserParser(lMulitpleUsers);
                }

                try
                {
                    // The settings file gives the starting number: the per-user key first, then
                    // the general one, and 0 if the text does not parse.
                    lSequenceNum = Int32.Parse((String)mSettingsFile["SequenceNumber_" + lUsername] ?? (String)mSettingsFile["SequenceNumber"]);
                }
                catch (Exception)
                {
                    lSequenceNum = 0;
                }

                try
                {
                    int lTempSequenceNumber = int.Parse((String)mSequenceFile["SequenceNumber_" + lUsername] ?? (String)mSequenceFile["SequenceNumber"]);

                    // A positive number from the sequence file replaces it. With settings 5 and
                    // sequence file 12 the result is 12, but a stored 0 keeps 5.
                    if (lTempSequenceNumber > 0)
                    {
                        lSequenceNum = lTempSequenceNumber;
                    }
                }
                catch (Exception)
                {
                    
                }


                try
                {
                    int lDebugMode = Int32.Parse((String)mSettingsFile["Debug"]);
                }
                catch (Exception)
                {
                    
                }

                try
                {
                    // Directory errors, including a null path, are swallowed, and the session
                    // still receives the path.
                    Directory.CreateDirectory(lSavePath);

                }
                catch
                {

                }
                //Start the HTTPOP sessions

                //Main user first
                this.httpPopSessions.Add(new HttpopSession(lHttPopURL, lUsername, lPassword, lBaseDir, lSavePath, lHL7AckDir, lSequenceNum, mSettingsFile));

                // If multiple users active
                if (lMultiParser != null)
                {
                    // Each enumerated entry is a Hashtable with "username" and "password" keys.
                    foreach(Hashtable lUserCred in lMultiParser)
                    {
                        String lLoopUser = (String)lUserCred["username"];
                        String lLoopPass = (String)lUserCred["password"];
                        int lLoopSequence;

                        String lLoopSavePath = (String)mSettingsFile["SavePath_" + lLoopUser] ?? (String)mSettingsFile["SavePath"];

                        if (lForceUserSavePath)
                        {
                            // Same forced-path rule as the main user, using this user's name.
                            lLoopSavePath = (String)mSettingsFile["SavePath"] + "_" + lLoopUser;
                        }

                        try
                        {
                            Directory.CreateDirectory(lLoopSavePath);
                        }
                        catch
                        {
                            
                        }
                        
                        try
                        {
                            // Extra users read only the sequence file and fall back to the main
                            // user's number, not to the settings per-user key. Unlike the main
                            // user, a stored 0 or negative value is used as is, and unparsable
                            // text gives 0.
                            lLoopSequence = Int32.Parse((String)mSequenceFile["SequenceNumber_" + lLoopUser] ?? lSequenceNum.ToString());
                        }
                        catch (Exception)
                        {
                            lLoopSequence = 0;
                        }
                        
                        // All users share the URL, base directory, acknowledgement directory and
                        // settings object; only credentials, save path and sequence number differ.
                        this.httpPopSessions.Add(new HttpopSession(lHttPopURL, lLoopUser, lLoopPass, lBaseDir, lLoopSavePath, lHL7AckDir, lLoopSequence, mSettingsFile));

                    }
                }
            }
            else
            {
                throw new NoSuchTransportException("Scheduler only supports HTTPop");
            }
        }
    }
}
