/*
 * Parses the text of a disposition-notification (read receipt) message into fields. The
 * constructor stores the raw text and parses it at once. It scans line by line, matching the
 * original-message-id and date-displayed headers case-insensitively. The getters expose what was
 * found, and each one is null when its header is absent or too short to split. Callers can use the
 * static IsReceipt first to check whether a text is a receipt at all.
 */
using System;
using System.IO;

namespace SecureMailLib
{
    public class ReportReceipt
    {
        /// <summary>
        /// The lookup strings are lower case because they are compared with lines that have been
        /// lowercased.
        /// </summary>
        public static string RCPT_LOOKUP = "content-type: message/disposition-notification";
        public static string DATE_DISPLAYED_LOOKUP = "date-displayed:";
        public static string DISPOSITION_LOOKUP = "disposition:";
        public static string ORIGINAL_MSG_ID_LOOKUP = "original-message-id:";

        public static string ORIGINAL_ID_DISPLAY = "Original-Id:";
        public static string DISPOSITION_DISPLAY = "Status:";
        public static string DATE_DISPLAYED_DISPLAY = "Date-Displayed:";
        private string stUniqueID;
        
        private string stDateDisplayed;        
        private string stDisposition;
        private string stOriginalMsgID;
        public string GetUniqueID
        {
            get { return stUniqueID; }          
        }
        public string GetOriginalMsgId
        {
            get { return stOriginalMsgID; }         
        }
        public string GetDateDisplayed
        {
            get { return stDateDisplayed; }          
        }
        private string stDateStamp;

        public string GetDateStamp
        {
            get { return stDateStamp; }
        }
        private string stRcpt = "";
        public ReportReceipt(string stNewRcpt)
        {
            stRcpt = stNewRcpt;
            ParseReceipt();
        }

        public static bool IsReceipt(string stPotRcpt)
        {
            // This matches the RCPT_LOOKUP text anywhere in the message, not only at the start of
            // a line. A null argument throws.
            return stPotRcpt.ToLower().Contains("content-type: message/disposition-notification");
        }

        private void ParseReceipt()
        {
            using (StringReader rContent = new StringReader(stRcpt))
            {
                string stLine = null;
                while ((stLine = rContent.ReadLine()) != null)
                {
                    if (stLine.ToLower().StartsWith(ORIGINAL_MSG_ID_LOOKUP))
                    {
                        // When a later step runs out of parts, fields set earlier in this block
                        // keep their values. For example, an ID with only two dots sets
                        // stOriginalMsgID but leaves stUniqueID null.
                        try
                        {
                            // For "Original-Message-ID: <a.b.c.d@host>" this gives
                            // "<a.b.c.d@host>", the unique ID "c" and the date stamp "d". Text
                            // after a second colon is dropped, and a repeated header overwrites
                            // the earlier values.
                            stOriginalMsgID = stLine.Split(':')[1].Trim();
                            stUniqueID = stOriginalMsgID.Split('.')[2];
                            stDateStamp = stOriginalMsgID.Split('.')[3].Split('@')[0];
                        }
                        catch (IndexOutOfRangeException) { }
                    }

                    if (stLine.ToLower().StartsWith(DATE_DISPLAYED_LOOKUP))
                    {
                        // Splitting into at most two parts keeps colons inside the value, so
                        // "Date-Displayed: 10:15" yields "10:15".
                        try { stDateDisplayed = stLine.Split(new[] { ':' }, 2)[1].Trim(); }
                        catch (IndexOutOfRangeException) { }
                    }
                }
            }
        }
    }
}
