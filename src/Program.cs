/*
 * Permanently deletes stored messages older than a number of days given as the first command-line
 * argument. Main turns that number into a cutoff date, loads every message and user-message ID
 * pair created before it, then passes each pair to PermanentlyDelete and reports how many
 * succeeded on the console and in the log. Both helpers share one static connection, opening it
 * for their own command and closing it in a finally block, so the calls run one after another and
 * each leaves the connection closed for the next.
 */
using System;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;
using log4net;
using log4net.Config;

namespace PurgeMessages
{
    class Program
    {
        /// <summary>
        /// Built from the DBConnect connection string when the class initializes, before Main runs.
        /// </summary>
        static readonly SqlConnection thisConnection = new SqlConnection(ConfigurationManager.ConnectionStrings["DBConnect"].ToString());
        static readonly ILog Log = LogManager.GetLogger(typeof(Program));
        static readonly UTF8Encoding encoding = new System.Text.UTF8Encoding();

        static void Main(string[] args)
        {
            //Configure Log4Net
            log4net.Config.XmlConfigurator.Configure();

            //Check first param
            if (args.Length > 0)
            {
                var success = false;
                var days = 0;
                // A non-numeric, negative or missing argument only prints the usage text and
                // touches no data.
                success = Int32.TryParse(args[0], out days) && days >= 0;
                if (success)
                {
                    SqlCommand cmd = thisConnection.CreateCommand();
                    cmd.CommandText = @"
                            SELECT xUserMsgID, xMessageID FROM fxtb_Messages_Owners WHERE xCrDate < @xCutOffDate";
                    // DateTime.Today is local midnight, so with 7 every row created before
                    // midnight seven days ago is selected, and with 0 every row created before
                    // today is selected.
                    cmd.Parameters.AddWithValue("@xCutOffDate", DateTime.Today.AddDays(-days));

                    #region GetIDs
                    Console.WriteLine("Retrieving expired faxes...");
                    Log.Info("Retrieving expired faxes...");
                    // The whole result set is loaded into memory before any delete starts, so the
                    // query is finished and the shared connection is closed again when the stored
                    // procedure calls begin.
                    var dt = GetDataTable(cmd);
                    Console.WriteLine("Found {0} expired faxes", dt.Rows.Count);
                    Log.InfoFormat("Found {0} expired faxes", dt.Rows.Count);

                    var purgeCount = 0;
                    foreach (DataRow row in dt.Rows)
                    {
                        Console.WriteLine("Deleting Message [{0}]", row["xMessageID"].ToString());
                        Log.DebugFormat("Deleting Message [{0}]", row["xMessageID"].ToString());
                        // Delete errors are caught and logged inside PermanentlyDelete, so one
                        // failed message does not stop the loop, and is not counted as purged.
                        if (PermanentlyDelete(row["xMessageID"].ToString(), row["xUserMsgID"].ToString()))
                            purgeCount++;
                    }
                    // The second figure counts all selected rows, so for example "Purged 3/5"
                    // means two procedure calls failed.
                    Console.WriteLine("Purged {0}/{1} messages", purgeCount, dt.Rows.Count);
                    Log.InfoFormat("Purged {0}/{1} messages", purgeCount, dt.Rows.Count);
                    #endregion
                }
                else
                {
                    // The same usage text is printed when no argument is given at all.
                    Console.WriteLine("Enter number of days of faxes to retain. Example: PurgeMessages.exe 7 (faxes older than 7 days will be purged");
                }
            }
            else
            {
                Console.WriteLine("Enter number of days of faxes to retain. Example: PurgeMessages.exe 7 (faxes older than 7 days will be purged");
            }
        }

        /// <summary>
        /// Load DataTable from SQLCommand Object
        /// </summary>
        /// <param name="cmd">Command Object with CommandText and Parameters Added</param>
        /// <returns>DataTable from Function</returns>
        static DataTable GetDataTable(SqlCommand cmd)
        {
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = cmd;
            DataTable dt = new DataTable();
            try
            {
                // Fill runs on a connection opened here, and finally closes it whether Fill
                // succeeds or throws.
                thisConnection.Open();
                da.Fill(dt);
            }
            catch(Exception ex)
            {
                // The error goes back to Main, which has no handler, so a failed query ends the
                // run before any message is deleted.
                throw ex;
            }
            finally
            {
                thisConnection.Close();
            }
            return dt;
        }

        /// <summary>
        /// Execute fxsp_Purge_exe_byMsg to permanently delete one message.
        /// </summary>
        /// <param name="xMessageID">Message ID</param>
        /// <param name="xUserMsgID">User message ID</param>
        /// <returns>False when the procedure failed</returns>
        static bool PermanentlyDelete(string xMessageID, string xUserMsgID)  
        {
            SqlCommand cmd = thisConnection.CreateCommand();
            // Runs one stored procedure call per message, with fixed values for user ID, signature
            // code, permanent-delete and debug flags.
            cmd.CommandText = "fxsp_Purge_exe_byMsg";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@xUserID", 2001);
            cmd.Parameters.AddWithValue("@xUserMsgID", xUserMsgID);
            cmd.Parameters.AddWithValue("@xMessageID", xMessageID);
            cmd.Parameters.AddWithValue("@xSigCode", "YOUR_SIG_CODE");
            cmd.Parameters.AddWithValue("@xForDelPermanent", true);
            cmd.Parameters.AddWithValue("@xIsDebug", false);

            // Output parameter filled by the procedure once it completes.
            SqlParameter retVal = new SqlParameter("@xResultID", SqlDbType.Int);
            retVal.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(retVal);

            try
            {
                thisConnection.Open();
                cmd.ExecuteNonQuery();
                // The result code is only printed, never compared, so any execution that does not
                // throw counts as a success.
                Console.WriteLine(retVal.Value.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Purging Message: {0}", ex.Message);
                Log.ErrorFormat("Error Purging Message: {0}", ex.Message);
                return false;
            }
            finally
            {
                // Closing here is needed before the next call, because Open would fail on a
                // connection that is already open.
                thisConnection.Close();
            }
        }
    }
}
