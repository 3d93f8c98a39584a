/*
 * Fills the report fields inherited from PitParser from an HL7 message. It finds segment names
 * (MSH at the start, then PID, PV1 and OBR) and pulls bar-delimited fields out of them with walk.
 * Each value is read on its own, so a missing segment leaves that field empty and the inherited
 * getters report "unknown".
 */
using System;
using System.Linq;

namespace SecureMailLib.ReportMetaParsers
{
    class HL7Parser: PitParser
    {
        /// <summary>
        /// walk(s, pos, n) returns field n of a segment whose name starts at pos. The receiver call
        /// starts on the bar at index 3, after MSH, instead of on the name, which shifts the count
        /// by one: num 4 yields the fifth bar-delimited field after "MSH|".
        /// </summary>
        public HL7Parser(String hl7Content)
            : base()
        {
            /*
             * Get Provider
             */ 
            Int32 lLoc = hl7Content.IndexOf("|", 14);
            // Provider is the text from fixed offset 14 up to the next bar. A bar exactly at 14
            // gives an empty string, and a message shorter than 14 characters makes IndexOf throw
            // out of the constructor.
            if (lLoc > 0)
            {
                provider = hl7Content.Substring(14, lLoc - 14);
            }

            /**
             * Receiver
             */
            receiver = walk(hl7Content, 3, 4);

            /*
             * Get Patient
             */
            lLoc = hl7Content.IndexOf("PID|");
            // The test is lLoc > 0, so a segment found at index 0 is treated like a missing one.
            if (lLoc > 0)
            {
                patient = walk(hl7Content, lLoc, 5);
            }

            /*
             * Get Refermer
             */
            lLoc = hl7Content.IndexOf("PV1|");
            if (lLoc > 0)
            {
                referrer = walk(hl7Content, lLoc, 8);
            }

            /*
             * Get Performed Date
             */
            lLoc = hl7Content.IndexOf("OBR|");
            if (lLoc > 0)
            {
                performedDate = walk(hl7Content, lLoc, 7);
            }

            /*
             * Get Test Name
             */
            lLoc = hl7Content.IndexOf("OBR|");
            if (lLoc > 0)
            {
                testName = walk(hl7Content, lLoc, 4);
            }

            /*
             * Get Author
             */
            lLoc = hl7Content.IndexOf("OBR|");
            if (lLoc > 0)
            {
                author = walk(hl7Content, lLoc, 32);
            }

            if (lLoc >= 0)
            {
                // This reuses lLoc from the last OBR search, so the run number is read only when
                // OBR was found. Even then it counts seven bars from index 10 of the whole
                // message, not from the OBR segment.
                runNumber = walk(hl7Content, 10, 7);
            }
        }

        /*
         * split a HL7 msg, Return the string from the ith '|' upto the next '|'
         */
        private String walk(String st, Int32 i, Int32 num)
        {
            try
            {
                //find the ith '|'
                Int32 j;
                // Each pass moves i to the next bar after i, so a start on a segment name lands
                // first on the bar that ends the name. A start of 0 skips the loop, and the text
                // from index 1 to the first bar is returned.
                for (j = 0; (i > 0) && j < num; i = st.IndexOf("|", i + 1), j++) ;
                if (i < 0) return "";

                //find the next '|'
                Int32 end = st.IndexOf("|", i + 1);
                // Running out of bars gives an empty string. Any exception, such as a start beyond
                // the string's end, gives "Unknown", which the getters pass through because it is
                // not empty.
                if (end < 0) return "";

                //cat them together
                return st.Substring(i + 1, end - (i + 1));
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
