/*
 * Stores HL7 export records in a SQLite table and later marks them as received. The constructor
 * opens one connection, keeps it open in a field and creates the table if it is missing.
 * CreateRecord inserts a row with received = 0, and SetReceived then sets the flag and a receipt
 * time for that identifier. Close and the finalizer release the connection. After Close the field
 * is null, so any later call throws NullReferenceException.
 */
using Logger;
using System;
using System.Data;
using System.Data.SQLite;

namespace SecureMailLib
{
    public class Database
    {
        private SQLiteConnection conn;

        public Database(string dbPath)
        {
            conn = new SQLiteConnection("URI=file:" + dbPath);
            var cmd = conn.CreateCommand();
            // The connection opened here stays open for later calls, and CreateRecord relies on
            // that because it never opens it.
            cmd.Connection.Open();
            // identifier is the primary key, so a second CreateRecord with the same identifier
            // breaks the constraint and that insert fails.
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS hl7exports (identifier TEXT PRIMARY KEY, date_stamp INTEGER, performed_date TEXT, provider TEXT, patient TEXT, requester TEXT, exams TEXT, received INTEGER, received_time INTEGER)";
            cmd.ExecuteNonQuery();
            cmd.Dispose();
        }

        public void Close()
        {
            conn?.Close();
            conn = null;
        }

        public void SetReceived(string identifier, long received_time)
        {
            var cmd = conn.CreateCommand();
            if (cmd.Connection.State != ConnectionState.Open)
                cmd.Connection.Open();
            // If no row has this identifier, nothing is updated and no error is raised.
            cmd.CommandText = "UPDATE hl7exports SET received = 1, received_time = @received_time WHERE identifier = @identifier";
            cmd.Parameters.AddWithValue("@received_time", received_time);
            cmd.Parameters.AddWithValue("@identifier", identifier);
            cmd.Prepare();
            cmd.ExecuteNonQuery();
            cmd.Dispose();
        }

        public void CreateRecord(string identifier, string performed_date, string provider,
            string patient, string exams, string requester)
        {
            var cmd = conn.CreateCommand();
            // received_time is left NULL until SetReceived fills it in.
            cmd.CommandText = "INSERT INTO hl7exports (identifier, date_stamp, performed_date, provider, patient, exams, requester, received) VALUES (@identifier,@date_stamp,@performed_date,@provider,@patient,@exams,@requester,0)";
            cmd.Parameters.AddWithValue("@identifier", identifier);
            // This is local time in milliseconds counted from 0001-01-01, not the Unix epoch; for
            // example, 630,000,000,000,000,000 ticks / 10,000 gives 63,000,000,000,000.
            cmd.Parameters.AddWithValue("@date_stamp", DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
            cmd.Parameters.AddWithValue("@performed_date", performed_date);
            cmd.Parameters.AddWithValue("@provider", provider);
            cmd.Parameters.AddWithValue("@patient", patient);
            cmd.Parameters.AddWithValue("@exams", exams);
            cmd.Parameters.AddWithValue("@requester", requester);
            cmd.Prepare();
            cmd.ExecuteNonQuery();
            cmd.Dispose();
        }


        /// <summary>
        /// Exceptions from Close are swallowed, because one thrown from a finalizer would end the
        /// process.
        /// </summary>
        ~Database()
        {
            try
            {
                conn?.Close();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
