/*
 * Holds the application's built-in constants and settings defaults as public static members of one
 * class: product and support text, mail hosts and ports, directory and file names, mail subject
 * lines, help-page HTML, lock-watcher timings and helper-process switches. Nothing here reads or
 * writes files; other code reads these members to build paths, address mail and fill settings when
 * none are saved. The fields are static but neither const nor readonly, so an assignment anywhere
 * changes the value for the whole process. Several members are composed from earlier ones when the
 * type initializes, which makes their textual order matter.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using Logger;
using SecureMailConfiguration;

namespace SecureMailLib.configuration
{
    /// <summary>
    /// SecureInfo contains static defaults for configuration values.
    /// </summary>
    public class SecureInfo
    {
        //****************************************************************************************
        //
        // Use these settings to customise the name/vendor info displayed by this application   |
        //                                                                                       |
        // Full product name
        public static string PRODUCT_NAME = "Galvalor.net Secure Mail Client";   // Product full name
        // Copyright message
        public static string COPYRIGHT_MSG = "Copyright 2009 Galvalor Ltd"; // Copyright info
        // Vendor URL
        public static string BUSINESS_URL = "www.galvalor.example"; // Vendors business homepage
        // Version
        public static string VERSION = "5.1"; // Current version
        // Build number if applicable
        public static string BUILD = "7"; // Current build number
        // Support Contact Number
        public static string SUPPORT_PHONE = "(00) 0000 0000"; // Phone number for support 
        // Support contact message
        public static string CONTACT_SUPPORT_MSG = "Please contact Galvalor.net Support on " + SUPPORT_PHONE + " if this problem continues";

        // ****************************************************************************************^
        public static string PMCLINICAL_PRODUCT_NAME = "Promed Clinical";   // Additional product name
        /// <summary>
        /// Plain literals with no dependence on other fields, so changing them here affects only
        /// code that reads them directly.
        /// </summary>
        public static string DOMAIN = "galvalor.example";    // Mail domain
        public static string KEYMASTER = "keymaster@galvalor.example"; // Key master address

        //*******************************************************************************************
        // ----------------------
        // Defaults for settings
        // ----------------------

        public static string REPORT_PREFIX = "PM";
        /// <summary>
        /// Extensions are stored without a leading dot, so code joining them to a base name must
        /// add the dot itself; with RECEIPT_EXTENSION, "MY000234" becomes "MY000234.PMR", matching
        /// the example in the receipt help text.
        /// </summary>
        public static string PIT_EXTENSION = "PIT";
        public static string TXT_EXTENSION = "TXT";
        public static string HL7_EXTENSION = "HL7";
        public static string RECEIPT_EXTENSION = "PMR";
        /// <summary>
        /// Unlike the extensions above, the suffix already includes its dot, so prefix + name +
        /// suffix needs no separator added.
        /// </summary>
        public static string SENDER_UPDATE_PREFIX = "rsup";
        public static string SENDER_UPDATE_SUFFIX = ".txt";
        public static string HTTPOP_URL = "https://mail.galvalor.example/pop.php";
        /// <summary>
        /// Builds a key ring file name by plain concatenation: "user1" gives "user1_secret.asc",
        /// and a null username gives "_secret.asc", because C# treats a null string operand as
        /// empty.
        /// </summary>
        public static string SECRINGNAME(string username) { return username + "_secret.asc"; }
        /// <summary>
        /// Same pattern as SECRINGNAME, so "user1" gives "user1_public.asc"; the two names differ
        /// only in their suffix.
        /// </summary>
        public static string PUBRINGNAME(string username) { return username + "_public.asc"; }
        public static string DNLD_SCHED_URL = "http://www.galvalor.example/ehealth/downloads/";

        //---------------------------
        // Splash Screen Screen Timeout in ms
        //---------------------------
        public static int SPLASH_DELAY = 2500;

        //*******************************************************************************************
        // ----------------------
        // Defaults for settings
        // ----------------------
        //---------------------------
        //  Use Active directory user name & domain in Create DUN connection
        //---------------------------
        public static bool USE_AUTHDUN = false;

        //*******************************************************************************************
        //---------------------------
        // Test values for DIST test
        //---------------------------
        public static bool TEST_VALUES_SET = false;

        //*******************************************************************************************
        // program properties
        //---------------------------
        public static bool PROXY_HELPER_READY = false;

        //---------------------------
        // default defaults used to save the config
        //---------------------------
        public static string DEF_SAVEPATH = Path.DirectorySeparatorChar + "PMEmail";
        /// <summary>
        /// Proxy, POP and SMTP all default to the same host, each on its own port below.
        /// </summary>
        public static string DEF_PROXYHOST = "mail.galvalor.example";
        public static int DEF_PROXYPORT = 80;
        public static string DEF_POPHOST = "mail.galvalor.example";
        public static int DEF_POPPORT = 110;
        public static string DEF_SMTPHOST = "mail.galvalor.example";
        public static int DEF_SMTPPORT = 25;
        /// <summary>
        /// DEF_DEBUG and DEF_CHUNK_SIZE default to zero; their meaning depends on the code that
        /// reads them.
        /// </summary>
        public static int DEF_LAG = 5;
        public static int DEF_DEBUG = 0;
        public static int DEF_CHUNK_SIZE = 0;
        public static int DEF_TIMEOUT = 30;
        /// <summary>
        /// Default transport name; the HTTP-based transport pairs with HTTPOP_URL above rather than
        /// with the POP and SMTP ports.
        /// </summary>
        public static string DEF_TRANSPORT = "HttPop";
        public static string DEF_CONNECTION = "LAN";
        public static string DEF_DISPLAY_STATE = "Restored";
        /// <summary>
        /// Held as the string "False" rather than a bool, which is the text bool.ToString()
        /// produces and that bool.Parse accepts.
        /// </summary>
        public static string DEF_SHOW_ERRORS_DIALOG = "False";
        public static int DEF_SEQUENCE_NUMBER = 0;
        /// <summary>
        /// 999999 is the largest six-digit value, the same width as the number part of "MY000234"
        /// in the receipt help text; DEF_SEQUENCE_NUMBER starts at 0.
        /// </summary>
        public static int MAX_SEQUENCE_NUMBER = 999999;
        public static bool DEF_USE_FORCED_EXTENSION = false;
        public static string DEF_FORCED_EXTENSION = "";
        /// <summary>
        /// Like DEF_SAVEPATH, a char plus a string concatenates to a string, so this is "\PMRcpts"
        /// on Windows and "/PMRcpts" on Unix-like systems, a rooted name with no drive or parent.
        /// </summary>
        public static string DEF_RECEIPT_PATH = Path.DirectorySeparatorChar + "PMRcpts";
        public static bool DEF_SENDER_RECEIPTS = false;
        public static bool DEF_SENDER_LOGGING = false;
        public static int DEF_RS_NOTIFY_PORT = 1705;
        public static bool DEF_USE_POLLING = false;
		public static int DEF_POLL_MINUTES = 5;
        //-------------------------------------
        // Backup Server Settings
        //-------------------------------------
        public static bool BACKUP_SERVER_SUPPORT = false;
        /// <summary>
        /// Backup endpoints mirror the primary ones field for field, with identical ports (80, 110,
        /// 25) and only the host names changed; BACKUP_SERVER_SUPPORT above defaults to false.
        /// </summary>
        public static string BACKUP_HTTPOP_URL = "https://mail-backup.galvalor.example/pop.php";
        public static string BACKUP_PROXYHOST = "mail-backup.galvalor.example";
        public static int BACKUP_PROXYPORT = 80;
        public static string BACKUP_POPHOST = "mail-backup.galvalor.example";
        public static int BACKUP_POPPORT = 110;
        public static string BACKUP_SMTPHOST = "mail-backup.galvalor.example";
        public static int BACKUP_SMTPPORT = 25;
        //-------------------------------------
        // Subdirectories of the root directory
        //-------------------------------------
        public static string SPOOLDIR = "spool";
        /// <summary>
        /// These are bare relative names with no separators, meant to be joined under a root
        /// directory chosen elsewhere.
        /// </summary>
        public static string STOREFILE = ".store";
        public static string PATCHDIR = "patch";
        public static string CLINICAL_UPDATE_DIR = "clinical";
        public static string TMPPATCHDIR = "patchtmp";
        public static string OUTBOXDIR = "outbox";
        public static string BACKUPDIR = "backup";
        public static string BINDIR = "bin";
        public static string LIBDIR = "lib";
        public static string CRYPTODIR = "pgp";
        public static string REPORTSENDERUPDATEDIR = "sender";
        public static string SETTINGS_FILE_NAME = "secure.cfg";
        public static string DUNSETTINGSFILE = "dunset.cfg";
        /// <summary>
        /// Evaluated once when the type initializes, using BACKUPDIR as it stood then; assigning
        /// BACKUPDIR later does not update this value, and moving this line above BACKUPDIR would
        /// make it start with an empty string.
        /// </summary>
        public static string NEWCONFIG_NAME = BACKUPDIR + Path.DirectorySeparatorChar + "newconfig.cfg";
        public static string INSTALL_LOG_NAME = "install.log";
        //-----------------------------------------
        //-----------------------------------------
        // Notification constants                 *
        //-----------------------------------------
        //-----------------------------------------
        public static string REPORT_LOG_NAME = "report.log";
        /// <summary>
        /// Single-character separator; if log lines are split on it, any field whose text contains
        /// "~" would be split as well. HASH_FILE_DELIMITER below carries the same caution for "|".
        /// </summary>
        public static string REPORT_LOG_DELIMITER = "~";

        //-------------------------------------
        // Crypto - Pgp directory structure
        //-------------------------------------
        public static string APPROVAL_DIR_NAME = "approval";
        public static string ENCRYPT_DIR_NAME = "outbound";
        public static string FAILED_ENCRYPT_DIR_NAME = "failed";
        public static string CSV_DIR_NAME = "csv";
        public static string XML_DIR_NAME = "xml";
        public static string RSSPOOL = "rsspool";
        public static string RECEIPT_DIR_NAME = "receipts";
        public static string LISTDIR_FILENAME = "emaildir.txt";
        public static string RECEIPT_FILE_NAME = "receipt.hf";
        public static string SUM_FILE_NAME = "sums.hf";
        public static string RECEIPTLOG_HF_NAME = "rlrcpt.hf";
        public static string MARKEDOFFLOG_HF_NAME = "mrkd.hf";
        public static string SENTREPORT_LOG_NAME = "sentrpt.log";
        public static string SENT_HL7_LOG_DB = "senthl7.db";
        public static string HASH_FILE_DELIMITER = "|";
        public static string CHECK_SEND_FILE_NAME = "promed.ssf";
        public static string UPDATER_DNLD_DIR = "nwloader";
        public static string UPDATER_JAR_NAME = "update.jar";
        public static string UPDATER_INI_NAME = "update.ini";
        public static string UPDATER_FAILURE_NAME = "updfail.txt";
        public static string LOCK_FILE_NAME = "lockfile";

        /// <summary>
        /// Timing values share one type and no unit is stated here. Taking TICK_INTERVAL as the
        /// unit of ticks, 30 ticks per lock update span 30 × 1000 = 30000, the stale-lock timeout
        /// of 300000 is ten times that, and the abort timeout of 60000 is twice it.
        /// </summary>
        public static long LOCK_FILE_WATCHER_TICKS_PER_LOCK_UPDATE = 30;
        public static long LOCK_FILE_WATCHER_TICK_INTERVAL = 1000;
        /// <summary>
        /// A count of ticks, not a duration: with a tick interval of 1000 it spans 10 × 1000 =
        /// 10000.
        /// </summary>
        public static long LOCK_FILE_WATCHER_TICKS_BEFORE_FORCE_TERMINATE = 10;
        public static long LOCK_FILE_WATCHER_ABORT_SECOND_RUN_TIMEOUT = 60000;
        public static long LOCK_FILE_WATCHER_STALE_LOCK_TIMEOUT = 300000;

        //-------------------------------------
        // Images directories
        //-------------------------------------
        public static string IMG_ALERT_ICON = "/com/galvalor/images/icons/stop.gif";
        /// <summary>
        /// These paths use forward slashes as literals rather than Path.DirectorySeparatorChar, so
        /// they keep the same form on every platform.
        /// </summary>
        public static string IMG_OPTION_ICON = "/com/galvalor/images/icons/question.gif";
        public static string IMG_PROMEDNET_LOGO = "/com/galvalor/images/logos/promednet.gif";
        public static string IMG_BUILDING_PIC = "/com/galvalor/images/pictures/building.gif";
        public static string IMG_PROMEDSCREEN_PIC = "/com/galvalor/images/pictures/promedscreen.jpg";
        public static string IMG_PROMEDLONGSCREEN_PIC = "/com/galvalor/images/pictures/promedlongscreen.jpg";
        public static string IMG_SPLASH_PIC = "/com/galvalor/images/pictures/splash.jpg";
        public static string IMG_PROMEDNET_ICON = "/com/galvalor/images/icons/secure16x16.gif";
        public static string IMG_SCHED_ICON = "/com/galvalor/images/icons/scheduler32x32.gif";
        public static string IMG_SORT_ASC = "/com/galvalor/images/icons/sortasc.gif";
        public static string IMG_SORT_DESC = "/com/galvalor/images/icons/sortdesc.gif";
        /// <summary>
        /// Aliases copy the referenced path once at type initialization; reassigning
        /// IMG_PROMEDSCREEN_PIC and the other targets afterwards leaves these aliases with the old
        /// values.
        /// </summary>
        public static string IMG_SMFMAIN_PIC = IMG_PROMEDSCREEN_PIC;
        public static string IMG_WIZMAIN_PIC = IMG_PROMEDLONGSCREEN_PIC;
        public static string IMG_ABOUTMAIN_PIC = IMG_BUILDING_PIC;

        //-------------------------------------
        // Update subjects
        //-------------------------------------
        public static string REPORT_SUBJECT = "pgp encrypted patient report";
        /// <summary>
        /// Subject lines are fixed lowercase strings; how they are compared against incoming mail
        /// depends on the code that reads them.
        /// </summary>
        public static string HL7_SUBJECT = "pgp encrypted hl7 message";
        public static string WHOAMI_SUBJECT = "who am i";
        public static string PATCH_SUBJECT = "galvalor update files";
        public static string NEWCFG_SUBJECT = "galvalor config update";
        public static string LISTDIR_SUBJECT = "galvalor list maildir";
        public static string RECEIPT_SUBJECT = "report received";
        public static string CHECKFILE_SUBJECT = "galvalor check promed file";
        public static string UPDATER_SUBJECT = "galvalor updater update";
        public static string DISABLE_SUBJECT = "disable";
        public static string ENABLE_SUBJECT = "enable";
        public static string REPORT_SENDER_UPDATE_SUBJECT = "report sender ref dr notification";
        public static string SENDFILE_SUBJECT = "galvalor send promed file";
        public static string CLINICALUPDATE_SUBJECT = "promed clinical update files";

        //-------------------------------------
        // Messages strings
        //-------------------------------------
        //-------------------------
        // Infomation for report receipt
        //-------------------------
        public static string RECEIPT_INFO_TITLE = "[Help] Galvalor.net Receipts";
        /// <summary>
        /// HTML fragments rendered as help content; the receipt example relies on
        /// REPORT_PREFIX-style names keeping the same base name with the extension swapped from PIT
        /// to PMR.
        /// </summary>
        public static string RECEIPT_INFO_CONTENT = "<h2>Galvalor.net Receipts</h2><p>This option allows you to receive Galvalor.net receipt files to a particular directory.  The receipt files will have the same file prefix that the file you sent in the first place had</p><p><i>e.g.</i><br>If the PIT file you sent was called <b>MY000234.PIT</b> the receipt will be named <b>MY000234.PMR</b>.<br>This should allow your clinical software to match receipt information with a patient report.</p><p>Select the directory that you want the receipts to be saved into by clicking on the <b>Browse</b> button or typing in the space provided</p>";
        //-------------------------
        // Information for logging
        //-------------------------
        public static string LOG_INFO_TITLE = "[Help] Galvalor.net Basic Logging";
        /// <summary>
        /// A help title and its HTML content form a pair, one *_TITLE field with its matching
        /// *_CONTENT field.
        /// </summary>
        public static string LOG_INFO_CONTENT = "<h2>Galvalor.net Basic Logging</h2><p>This option causes Galvalor.net to log outgoing reports to a file, and marks the entries for arrival once they have been received</p><p>You can view the log by running the Wizard and clicking on <b>Report Log</b> then selecting the <b>Sent</b> option";
        //-----------------------------
        // Information for view sending logs
        //-----------------------------
        public static string SENDLOG_INFO_TITLE = "[Help] Sent Reports Log";
        /// <summary>
        /// The date format stated to users, dd/mm/yyyy, is text only; nothing in this class parses
        /// or checks dates.
        /// </summary>
        public static string SENDLOG_INFO_CONTENT = "<h2>Sent Reports Log</h2><p>The logging system allows you to view and print a log of all the reports you have sent to a particular Galvalor.net email address.</p><p>Simply type in a date range and an email address then click on <b>List</b> to list the matching entries.</p><p>Dates must be entered in as <i>dd/mm/yyyy</i><br> (e.g. 02/04/2001)</p>";

        //-------------------------
        // General messages
        //-------------------------
        public static string KEY_CHECK_TEXT = "Munna-munna do doo do doo do";
        //-------------------------
        // Product & 
        // Component Self Updater  
        //-------------------------
        public static string REPORT_VIEWER_NAME = "Galvalor Report Viewer";
        /// <summary>
        /// Bare file name, unlike SCHEDULER_INI below, which includes BINDIR.
        /// </summary>
        public static string REPORT_VIEWER_INI = "reptman.ini";
        public static string SCHEDULER_NAME = "Galvalor Scheduler";
        /// <summary>
        /// Built from BINDIR at type initialization, giving "bin\pmsched.ini" on Windows; like
        /// NEWCONFIG_NAME it does not follow later changes to BINDIR.
        /// </summary>
        public static string SCHEDULER_INI = BINDIR + Path.DirectorySeparatorChar + "pmsched.ini";
        //-------------------------
        // Infomation for Scheduler 2.0 Windows Service
        //-------------------------
        public static string SCHEDULER_NEW_NAME = "Galvalor Scheduler 2.0";
        public static string SCHEDULER_NEW_INI = "service.cfg";
        /// <summary>
        /// Both arrays hold copies of the field values taken at initialization, and they line up by
        /// index as declared: index 0 is the report viewer, 1 the scheduler and 2 the new
        /// scheduler, so adding a product means adding to both at the same position.
        /// </summary>
        public static string[] OTHER_PRODUCT_NAMES = { REPORT_VIEWER_NAME, SCHEDULER_NAME, SCHEDULER_NEW_NAME };
        public static string[] OTHER_PRODUCT_INIS = { REPORT_VIEWER_INI, SCHEDULER_INI, SCHEDULER_NEW_INI };
        //-------------------------
        // Product & 
        // Component Self Updater  
        // Notifier Filename
        //-------------------------
        public static string SERVICE_NOTIFIER_FILE = "service_notifictations.log";
        //-------------------------------------
        // Fixed strings when stream based mail protocols are used
        // HTTP/POP/SMTP
        //-------------------------------------
        public static string END_OF_STREAM = "+ENDOFSTREAM";
        /// <summary>
        /// Neither marker is a prefix of the other, so a check for one never matches a line holding
        /// only the other.
        /// </summary>
        public static string END_OF_FILE = "+ENDOFFILE";
        // Proxy Helper
        public static string PROXYHELPER_EXE = "bin\\DotNetProxyHelper.exe";
        /// <summary>
        /// Command-line style switches, held separately from the executable path so each can be
        /// passed as its own argument.
        /// </summary>
        public static string PROXYHELPER_KILL_SWITCH = "/KILL";
        public static string PROXYHELPER_CONFIG_SWITCH = "/CONFIG";
        /// <summary>
        /// Bare file names with no directory part, to be joined to a base path by the code that
        /// uses them.
        /// </summary>
        public static string PROXYHELPER_TEMP_SETTINGS = "prxyhlpr.cfg";
        public static string PROXYHELPER_LISTEN_LOCK = "phlp.lsn";
    }
}
