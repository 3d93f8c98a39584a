/*
 * Appends timestamped lines to one log file and rotates it to a ".1" copy once it is more than a
 * day old. It also adapts message subscriptions onto that logger. Logger holds the file path, and
 * each LogEvent call checks the file's age, rotates if needed, then appends one line through Log.
 * MessageHandler forwards both subscriber callbacks to a shared Logger.
 */
using System;
using System.IO;

namespace Logger
{
    
	public class Logger
	{

            private readonly string _logFile;

            public Logger(string logFile)
            {
                _logFile = logFile;
            }

            /// <summary>
            /// Removes only the current file; a rotated ".1" copy is left in place.
            /// </summary>
            public void Clear()
            {
                if (File.Exists(_logFile))
                {
                    File.Delete(_logFile);
                }
                
            }

            public void LogEvent(string message)
            {
                bool moveFile = false;
                FileInfo logInfo = new FileInfo(_logFile);
                logInfo.Refresh ();
                if (File.Exists(_logFile))
                {

                 
                   // Age is measured from the creation time, which the reset after appending
                   // restarts on each rotation.
                   if (logInfo.CreationTime < (System.DateTime.Now).AddDays(-1))
                   {
                       // Remove all logs older than a day

                          if(File.Exists (_logFile + ".1"))
                          {
                              File.Delete (_logFile + ".1");
                          }
                    // Move existing log file over, will preseve the creation time.
                     File.Move (_logFile,_logFile + ".1");
                     // Remembers the rotation so the new file's creation time can be reset once
                     // the append has created it.
                     moveFile = true;

                   }
                 
                }


                using (StreamWriter w = File.AppendText(_logFile))
                    {
                        Log(message, w);
                        w.Close();
                    }

                if (moveFile)
                {
                    // Restarts the one-day window from now, so the next rotation falls a day after
                    // this one.
                    File.SetCreationTime (_logFile, (System.DateTime.Now));
                }
                }
                

            

            private static void Log(string logMessage, TextWriter w)
            {
                // A line reads as the local time, a space, "  :", then two spaces and the message,
                // for example "<time>   :  disk full".
                w.Write("{0} ", DateTime.Now);
                w.Write("  :");
                w.WriteLine("  {0}", logMessage);
                w.Flush();
            }

		   
	}
        
        public class MessageHandler : IMessageSubscriber
        {
            Logger logger;
            public MessageHandler(Logger log)
            {
                logger = log;
            }

            public void HandleError(string outputMessage)
            {
                logger.LogEvent(outputMessage);
            }

            public void HandleMessage(int level, string outputMessage)
            {

                // The level is not written into the log line.
                logger.LogEvent(outputMessage);
           }
       
        }
 
}
