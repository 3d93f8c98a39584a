/*
 * Extracts report metadata from line-oriented text where each line starts with a numeric record
 * code (001, 003, 100, 121, 204, 205) or with "Author=". The constructor feeds every line to
 * parseLine, which stores one field per code. A later line with the same code overwrites an
 * earlier one, and lines with other prefixes are ignored. The getters turn empty fields into
 * "unknown", and HL7Parser fills the same fields through the parameterless constructor.
 */
using System;
using System.Linq;
using System.IO;

namespace SecureMailLib.ReportMetaParsers
{
    class PitParser
    {
        /// <summary>
        /// The fields start as empty strings so the getters can test Length without a null check;
        /// subclasses assign them directly.
        /// </summary>
        protected String provider = "";
        protected String patient = "";
        protected String referrer = "";
        protected String performedDate = "";
        protected String testName = "";
        protected String author = "";
        protected String runNumber = "";
        protected String receiver = "";

        public PitParser() {}

        public PitParser(
            String pitContent
        )
        {
            using (StringReader reader = new StringReader(pitContent))
            {
                String inputLine;
                while ((inputLine = reader.ReadLine()) != null)
                {
                    parseLine(inputLine);
                }
            }
        }

        private void parseLine(String pitLine)
        {
            if (pitLine.StartsWith("001"))
            {
                /*
                 * Extract provider/hospital/etc.
                 */
                try
                {
                    // Provider is columns 4 to 59, trimmed. A line shorter than 60 characters
                    // makes Substring throw and leaves provider unchanged, so a value from an
                    // earlier 001 line survives and the fallbacks below are skipped.
                    provider = pitLine.Substring(4, 56).Trim(); ;
                }
                catch (Exception) { }

                if (provider == null || provider.Length < 1)
                {
                    try
                    {
                        // The second attempt takes from column 4 up to the first double space, so
                        // "001 City Clinic  x" gives "City Clinic". With no double space, or one
                        // before column 4, the length goes negative and Substring throws.
                        provider = pitLine.Substring(4, pitLine.IndexOf("  ") - 4);
                    }
                    catch (Exception) { }
                }

                if (provider == null || provider.Length < 1)
                {
                    try
                    {
                        // The last attempt keeps everything after column 4, untrimmed. A
                        // four-character line gives an empty string and a bare "001" throws; both
                        // cases end as "unknown".
                        provider = pitLine.Substring(4);
                    }
                    catch (Exception) { }
                }

                if (provider == null || provider.Length < 1) provider = "unknown";

                return;
            }

            if (pitLine.StartsWith("100"))
            {
                /*
                 * Extract patient name
                 */
                try
                {
                    // Patient, referrer, performed date and test name all start at column 26. A
                    // shorter line throws and stores "unknown". A line of exactly 26 characters
                    // stores an empty string, which the getter also reports as "unknown".
                    patient = pitLine.Substring(26).Trim();
                }
                catch (Exception)
                {
                    patient = "unknown";
                }

                return;
            }

            if (pitLine.StartsWith("121"))
            {
                /*
                 * Extract referrer name
                 */
                try
                {
                    referrer = pitLine.Substring(26).Trim();
                }
                catch (Exception)
                {
                    referrer = "unknown";
                }

                return;
            }

            if (pitLine.StartsWith("204"))
            {
                /*
                 * Extract performed date
                 */
                try
                {
                    performedDate = pitLine.Substring(26).Trim();
                }
                catch (Exception)
                {
                    performedDate = "unknown";
                }

                return;
            }

            if (pitLine.StartsWith("205"))
            {
                /*
                 * Extract test name
                 */
                try
                {
                    testName = pitLine.Substring(26).Trim();
                }
                catch (Exception)
                {
                    testName = "unknown";
                }

                return;
            }

            if (pitLine.StartsWith("003"))
            {
                /*
                 * extract run number from line
                 */
                try
                {
                    // The run number is the four characters at columns 23 to 26, so the line needs
                    // at least 27 characters; shorter lines store "0".
                    runNumber = pitLine.Substring(23, 4).Trim();
                }
                catch (Exception)
                {
                    runNumber = "0";
                }
            }
            else
            if (pitLine.StartsWith("Author="))
            {
                try
                {
                    // StartsWith guarantees at least seven characters, so the value is whatever
                    // follows the equals sign, trimmed.
                    author = pitLine.Substring(7).Trim();
                }
                catch (Exception)
                {
                    author = "unknown";
                }

                return;
            }

            
        }

        /// <summary>
        /// Each getter maps an empty field to "unknown"; any other text, including walk's
        /// "Unknown", is returned as stored.
        /// </summary>
        public String getProvider()
        {
            if (provider.Length > 0) return provider;
            return "unknown";
        }

        public String getAuthor()
        {
            if (author.Length > 0) return author;
            return "unknown";
        }
        
        public String getPatient()
        {
            if (patient.Length > 0) return patient;
            return "unknown";
        }

        public String getReceiver()
        {
            if (receiver.Length > 0) return receiver;
            return "unknown";
        }

        public String getReferrer()
        {
            if (referrer.Length > 0) return referrer;
            return "unknown";
        }

        public String getPerformedDate()
        {
            if (performedDate.Length > 0) return performedDate;
            return "unknown";
        }

        public String getTestName()
        {
            if (testName.Length > 0) return testName;
            return "unknown";
        }

        /// <summary>
        /// An empty field and non-numeric text such as "12a" both give 0; "0042" parses to 42.
        /// </summary>
        public int getRunNumber()
        {
            if (runNumber.Length > 0)
            {
                int lTempForTryParse;
                if (int.TryParse(runNumber, out lTempForTryParse))
                {
                    return lTempForTryParse;
                }
                else
                {
                    return 0;
                }
            }
            return 0;
        }

    }
}
