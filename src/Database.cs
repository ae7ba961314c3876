/*
 * Data access for an SMS gateway on SQL Server, plus a local options file, a registry autorun
 * entry, date text helpers and a single-instance check. The constructor builds one SqlConnection
 * and publishes the instance through the static SELF. Instance methods share that connection, and
 * most SMS methods call Check_Connection first and return a sentinel value when it is not open. An
 * outgoing message is queued in Tbl_Send by Send_Sms_To_List with a checksum in IndexValue.
 * Get_One_New_Row sweeps rows with a bad checksum into Tbl_ECopy through Check_For_Spy and then
 * hands out the next row, Add_Try_To_Send counts attempts, and Save_SMS moves the row to
 * Tbl_SMS_Sent. Incoming parts go through Save_Incoming and are joined by Merge_Concatenate, while
 * Create_DataBase builds JALSATIX_DB with its tables and procedures on an open server connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using Persia ;
using Microsoft.Win32;
using System.Management;
using System.Drawing.Drawing2D;

namespace JALSATIX
{
    /// <summary>
    /// Instances wrap one SqlConnection. Static members handle connection strings, login checks,
    /// backup restore, the options file, autorun, date text and the single-instance check, and each
    /// opens its own connection or file where it needs one.
    /// </summary>
    class Database
    {
        #region Fields
        /// <summary>
        /// Command timeout in seconds, 3600 being one hour. It applies only to commands that assign
        /// it; the SMS methods never set it, so they keep SqlCommand's default of 30 seconds.
        /// </summary>
        private const int XTIMEOUT = 3600;
        /// <summary>
        /// Backing field for strConnection. The constructor does not set it and Connection never
        /// reads it, so assigning the property leaves the live connection unchanged.
        /// </summary>
        private string _strConnection = "";
        public string strConnection
        {
            get { return _strConnection; }
            set { _strConnection = value; }
        }

        /// <summary>
        /// Create_DataBase sets DatabaseName on this object and uses its ToString as the new
        /// connection string, so it must be assigned before that call.
        /// </summary>
        public static SQL_Connection_Options SQL_PARAMS = null;
        public static GSM_Modem_Options GSM_PARAMS = null;
        /// <summary>
        /// Shared by every instance method. Most of them expect it already open and only test its
        /// state; Delete_Person and Truncate_LogFile open and close it themselves.
        /// </summary>
        public SqlConnection Connection;
        /// <summary>
        /// Fallback day, month and year for Check_Date. They are used when a text box does not
        /// parse, and for the year also when it falls outside 1300 to 1400.
        /// </summary>
        public static int iDay;
        public static int iMonth;
        public static int iYear;
        /// <summary>
        /// Set by each constructor call, so it refers to the most recently created instance.
        /// </summary>
        public static Database SELF;

        #endregion Fields
                     /// <summary>
                     /// Creates the connection without opening it; callers must open Connection
                     /// before using methods that test for the Open state.
                     /// </summary>
                     public Database(string strConnectionparam)
        {
            Connection = new SqlConnection(strConnectionparam);
            SELF = this;
        }
        /// <summary>
        /// strLoginType must be exactly "WIN" or "SQL". Any other value yields a string with no
        /// credentials at all. User ID and password are quoted where they need it; the server and
        /// database names are concatenated as they are.
        /// </summary>
        public static string Create_ConnectionString(string strServerName, string strDataBaseName, string strLoginType, string strUserID, string strUserPass)
        {
            // Trim throws on a null server or database name. Example: ("srv ", "db", "WIN", ...)
            // gives "Server=srv;DataBase=db;Integrated Security=true;Connection Timeout=60".
            string strCon = "Server=" + strServerName.Trim() + ";";
            strCon += "DataBase=" + strDataBaseName.Trim() + ";";
            if (strLoginType == "WIN")
                strCon += "Integrated Security=true;";
            else if (strLoginType == "SQL")
                strCon += new SqlConnectionStringBuilder { UserID = strUserID, Password = strUserPass }.ConnectionString + ";";
            // Appended after any credentials, so every result ends with a 60 second connect
            // timeout.
            strCon += "Connection Timeout=60";
            return strCon;
        }
        /// <summary>
        /// Returns 0 if JALSATIX_DB exists, -2 if it does not, -3 if the connection is not open,
        /// and -1 if the query fails.
        /// </summary>
        public int Check_DataBase()
        {
			if (Connection.State != ConnectionState.Open)
            {
                return -3;
            }
          
            // -4 never reaches the caller, because the query either sets Count or the catch
            // returns -1.
            int Count = -4;
            SqlCommand cmd = new SqlCommand();
            cmd.CommandTimeout = XTIMEOUT;
            cmd.Connection = Connection;
            // Reads the server catalog in master, so the answer does not depend on which database
            // Connection currently points at.
            cmd.CommandText = " select Count(*) from Master..Sysdatabases Where Name = 'JALSATIX_DB' ";
            try
            {
                Count = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception )
            {
                return -1;
           }
            if (Count > 0) return 0;
            else return -2;
        }

        /// <summary>
        /// Returns -1 when the connection is in any state other than Open or Broken, and reopens a
        /// Broken one. An open connection is then probed with a trivial query. If the probe fails,
        /// the method closes and reopens and returns -2 even when the reopen works; 0 means the
        /// probe ran. Callers in this class ignore the returned code and test Connection.State
        /// afterwards instead.
        /// </summary>
        public int Check_Connection()
        {
            if (Connection.State != System.Data.ConnectionState.Open && Connection.State != System.Data.ConnectionState.Broken)
            {
                return -1;
            }
		if (Connection.State == System.Data.ConnectionState.Broken)
		{
                // This reopen sits outside any try, so a failure to reconnect throws to the caller
                // of Check_Connection.
                Connection.Close();
                Connection.Open();
		}
            if (Connection.State == System.Data.ConnectionState.Open)
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandTimeout = XTIMEOUT;
                    cmd.Connection = Connection;
                    // A trivial query finds a connection that the client still marks Open but that
                    // the server has dropped.
                    cmd.CommandText = " Select 0 ";
                    try
                    {
                        cmd.ExecuteScalar();
                    }
                    catch
                    {
                        // Errors from this reopen are swallowed. The caller sees -2 and has to
                        // read Connection.State to learn whether the reopen worked.
                        try
                        {
                            Connection.Close();
                            Connection.Open();
                        }
                        catch { }
                        return -2;
                    }
                }
            }
            return 0;
        }


        #region SMS Section
        /// <summary>
        /// Returns the text of the queued message with the highest SendOrder, NULL counting as 0,
        /// and fills the ref arguments from the same row. The row stays in Tbl_Send. Its XTime is
        /// the key that Add_Try_To_Send, Save_SMS and Set_SMSState take to act on it later. The
        /// query fixes no order among rows with equal SendOrder.
        /// </summary>
        public string Get_One_New_Row(ref string sMobile, ref string sSMSType, ref DateTime XTime, ref string sProgName)
        {
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open)
                return "";

            
            // Rows that fail the IndexValue check are moved out first, so they are never handed
            // out for sending. The second Check_Connection covers a connection lost during that
            // sweep.
            Check_For_Spy();
            Check_Connection();
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = Connection;
                using (SqlDataAdapter da = new SqlDataAdapter())
                {
                    StringBuilder sb = new StringBuilder();

                    // Up to ten rows are fetched, but only the first is read.
                    sb.Append(" Select Top 10  S.Mobile, S.Sms, S.SmsType, S.ProgName, S.XTime, P.ProgName ");
                    // The inner join drops queued rows whose ProgName code has no Tbl_Prog row, so
                    // such rows are never returned.
                    sb.Append(" From Tbl_Send S Inner Join Tbl_Prog P On(S.ProgName = P.ProgId) Order By Isnull(SendOrder,0) Desc ");

                    cmd.CommandText = sb.ToString();
                    da.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    // A missing table or an empty queue returns "" and leaves the ref arguments as
                    // they were.
                    if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return "";
                    // The select has two ProgName columns, and the adapter names the second one
                    // ProgName1. "ProgName" below therefore reads the one-character code from
                    // Tbl_Send, not the program's name.
                    sMobile = ds.Tables[0].Rows[0]["Mobile"].ToString();
                    // DataRow lookups by name fall back to a case-insensitive match, so "SMSType"
                    // finds the SmsType column.
                    sSMSType = ds.Tables[0].Rows[0]["SMSType"].ToString();
                    // Convert.ToDateTime needs a non-null XTime, which the NOT NULL key column
                    // guarantees.
                    XTime = Convert.ToDateTime(ds.Tables[0].Rows[0]["XTime"]);
                    sProgName = ds.Tables[0].Rows[0]["ProgName"].ToString();
                    return ds.Tables[0].Rows[0]["SMS"].ToString();
                }
            }
        }

        /// <summary>
        /// Increments TryToSend on the row whose XTime matches and returns the new count, treating
        /// NULL as 0: the first call on a fresh row gives 1, the next gives 2. Returns -1 when the
        /// connection is not open, on any error, or when no row has that XTime, because
        /// ExecuteScalar then yields null. The update and the read are separate statements with no
        /// transaction around them.
        /// </summary>
        public int Add_Try_To_Send(DateTime TimeX)
        {
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return -1;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Connection;
                    // The XTime key means this touches at most one row.
                    cmd.CommandText = " Update Tbl_Send Set TryToSend = isnull(TryToSend,0)+1 Where XTime = @TimeX ";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("TimeX", TimeX);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = " Select isnull(TryToSend,0) TryToSend From Tbl_Send Where XTime = @TimeX ";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("TimeX", TimeX);
                    object oValue = cmd.ExecuteScalar();
                    if (oValue != null) return Convert.ToInt32(oValue);
                    return -1;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Hands the row keyed by XTime to SP_Save_SMS, which copies it into Tbl_SMS_Sent with the
        /// send time and deletes it from Tbl_Send inside one transaction. Returns false when the
        /// connection is not open or the call throws. A true result does not mean a row was found,
        /// since an unknown XTime copies and deletes nothing.
        /// </summary>
        public bool Save_SMS(DateTime XTime, bool Failed)
        {
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return false;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Connection;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "SP_Save_SMS";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("XTime", XTime);
                    // The procedure stores @Failed in IsOk, which SP_Rep_SMS reports as sent when
                    // 1, so what it is given is whether the message went out.
                    cmd.Parameters.AddWithValue("Failed", !Failed);
                    // One timestamp feeds both TimeSent and its Persian-calendar text, so the two
                    // describe the same moment.
                    DateTime dtnow = DateTime.Now;
                    cmd.Parameters.AddWithValue("TimeSent", dtnow);
                    // TimeSentF gets the zero-padded year/month/day text that SP_Rep_SMS later
                    // compares as a string.
                    cmd.Parameters.AddWithValue("TimeSentF", Format_Date_Str(Calendar.ConvertToPersian(dtnow).ArrayType));
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Queues one message in Tbl_Send under program code X and returns true once the insert
        /// runs. XTime comes from the column default. IndexValue is computed on the server with the
        /// same expression that Check_For_Spy tests, so rows queued here survive that sweep.
        /// Returns false when the connection is not open or when the insert fails for any reason
        /// other than a duplicate key.
        /// </summary>
        public bool Send_Sms_To_List(string sMobileNo, string sSMS, bool IsFarsi)
        {
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return false;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Connection;

					// IndexValue is derived from the stored text itself, so a row whose SMS is
					// edited after queuing no longer matches the check.
					cmd.CommandText = "Insert Into Tbl_Send (Mobile, SMS, SMSType, ProgName, SendOrder, IndexValue) Values(@Mobile, @SMS, @SMSType, @ProgName, @SendOrder, CheckSum(@SMS)+601508) ";

                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("Mobile", sMobileNo);
                    cmd.Parameters.AddWithValue("SMS", sSMS);
                    cmd.Parameters.AddWithValue("SMSType", IsFarsi ? "F" : "E");
                    cmd.Parameters.AddWithValue("ProgName", "X"); //JALSATIX Program
                    // Get_One_New_Row sorts by SendOrder descending, so 1000 puts these rows ahead
                    // of any with a lower or NULL SendOrder.
                    cmd.Parameters.AddWithValue("SendOrder", 1000); 
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            // 2627: another row took this datetime tick as its XTime key. A new try takes a later one.
            catch (SqlException ex) when (ex.Number == 2627) { return Send_Sms_To_List(sMobileNo, sSMS, IsFarsi); }
            catch { return false; }
        }
        /// <summary>
        /// Stores one received message or message part through SP_SaveIncoming. The procedure takes
        /// the eight values added below, and RegDate comes from the table default. Parts of a long
        /// message share PartRef and carry PartSec from 1 to PartCnt, which Merge_Concatenate later
        /// joins. Returns false when the connection is not open or the call throws.
        /// </summary>
        public bool Save_Incoming(string Mobile, string SMSC, string SMS, int MsgIndex, int PartRef, int PartSec, int PartCnt, DateTime SmsDate , string TPDU)
        { 
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return false;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Connection;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "SP_SaveIncoming";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("Mobile", Mobile);
                    cmd.Parameters.AddWithValue("SMSC", SMSC);
                    cmd.Parameters.AddWithValue("SMS", SMS);
                    cmd.Parameters.AddWithValue("MsgIndex", MsgIndex);
                    cmd.Parameters.AddWithValue("PartRef", PartRef);
                    cmd.Parameters.AddWithValue("PartSec", PartSec);
                    cmd.Parameters.AddWithValue("PartCnt", PartCnt);
                    cmd.Parameters.AddWithValue("SmsDate", SmsDate);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Runs SP_Merge_Concatenate, which joins every complete multipart message in Tbl_Received.
        /// A group is complete when the rows sharing PartRef, PartCnt and Mobile number exactly
        /// PartCnt. For three parts, the PartSec 1 row's SMS becomes part1+part2+part3, parts 2 and
        /// 3 are deleted, and the merged row's part fields are set to 0. Incomplete groups wait for
        /// a later call. Returns false when the connection is not open or on error.
        /// </summary>
        public bool Merge_Concatenate()
        { 
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return false;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Connection;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "SP_Merge_Concatenate";
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs a parameterised non-query, pairing ParamNames[i] with ParamValues[i]. A null
        /// ParamNames, or a ParamValues shorter than it, throws inside the try and yields false;
        /// Open_SQL, by contrast, accepts null arrays. Names are passed without the @, as elsewhere
        /// in this class.
        /// </summary>
        public bool Execute_SQL(string sSQL, object[] ParamNames, object[] ParamValues)
        { 
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return false;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Connection;
                    cmd.CommandText = sSQL;
                    cmd.Parameters.Clear();
                    for (int i = 0; i < ParamNames.Length; i++)
                        cmd.Parameters.AddWithValue(ParamNames[i].ToString(), ParamValues[i]);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the filled DataSet, or null when the connection is not open or the query throws.
        /// A query with no rows still returns a DataSet holding an empty table.
        /// </summary>
        public DataSet Open_SQL(string sSQL, object[] ParamNames, object[] ParamValues)
        {
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return null;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    using (SqlDataAdapter da = new SqlDataAdapter())
                    {
                        using (DataSet ds = new DataSet())
                        {
                            cmd.Connection = Connection;
                            cmd.CommandText = sSQL;
                            cmd.Parameters.Clear();
                            // Parameters are added only when both arrays are non-null; if either
                            // one is null, no parameters are added at all.
                            if (ParamNames != null && ParamValues != null)
                            {
                                for (int i = 0; i < ParamNames.Length; i++)
                                    cmd.Parameters.AddWithValue(ParamNames[i].ToString(), ParamValues[i]);
                            }
                            da.SelectCommand = cmd;
                            // Fill opens and closes the connection only when it finds it closed;
                            // here it is already open and stays open.
                            da.Fill(ds);

                            return ds;

                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }



        /// <summary>
        /// Returns the first column of the first row, or DBNull for a NULL value. Returns null when
        /// there are no rows, when the connection is not open, or when the query throws.
        /// Check_4_Lock relies on that null to treat any failure as a missing lock.
        /// </summary>
        public Object Open_SQL_Scalar(string sSQL)
        {
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return null;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = Connection;
                    cmd.CommandText = sSQL;
                    cmd.Parameters.Clear();
                    return cmd.ExecuteScalar();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns sent-message rows from SP_Rep_SMS whose TimeSentF lies between the two strings,
        /// both ends included. The bounds must have the same zero-padded shape that Format_Date_Str
        /// writes, because the procedure compares text. With a month written as "7" instead of
        /// "07", the seventh month would sort after the tenth. Returns null when the connection is
        /// not open or the call throws.
        /// </summary>
        public DataSet Rep_SMS(string sFromDate, string sToDate)
        {
            Check_Connection();
            if (Connection.State != System.Data.ConnectionState.Open) return null;
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    using (SqlDataAdapter da = new SqlDataAdapter())
                    {
                        using (DataSet ds = new DataSet())
                        {
                            cmd.Connection = Connection;
                            cmd.CommandType = System.Data.CommandType.StoredProcedure;
                            cmd.CommandText = "SP_Rep_SMS";
                            cmd.Parameters.AddWithValue("FromDate", sFromDate);
                            cmd.Parameters.AddWithValue("ToDate", sToDate);

                            da.SelectCommand = cmd;
                            da.Fill(ds);

                            return ds;

                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        #endregion


        /// <summary>
        /// Sets XState on the row keyed by XTime. The bool from Execute_SQL is dropped, so a closed
        /// connection or a missing row passes without notice.
        /// </summary>
        public void Set_SMSState(string sState, DateTime XTime)
        {
            Execute_SQL(" Update Tbl_Send Set XState = @State Where XTime = @XTime ", new object[] { "State", "XTime" }, new object[] { sState, XTime });
        }


        /// <summary>
        /// Restores PaymentSMS from PaymentSMS.Sys in the executable's folder, using its own
        /// connection. It creates an empty PaymentSMS to learn the server's data folder and reads
        /// the backup's logical file names. It then recreates XP_Restore in the connection's
        /// default database and runs it, restoring with Replace and moving the files to that
        /// folder. Returns 0 on success and -1 at the first failing step; the finally closes the
        /// connection.
        /// </summary>
        public static int Restore_Backup(string strConnectionString)
        {

            SqlConnection Connection = null;
            try
            {
                string strMdfPhysicalName;
                string sMdfLogicalName = "";
                string sLdfLogicalName = "";

                //Open connection
                try
                {
                    Connection = new SqlConnection(strConnectionString);
                    Connection.Open();
                }
                catch
                {
                    Connection.Dispose();
                    return -1;
                }

                //Create DataBase
                SqlCommand cmd = new SqlCommand();
                cmd.CommandTimeout = XTIMEOUT;
                cmd.Connection = Connection;
                // Fails, and so returns -1, when a PaymentSMS database already exists.
                cmd.CommandText = " Create Database PaymentSMS ";
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    return -1;
                }
                cmd.CommandText = "select [FileName] from PaymentSMS..SysFiles";
                try
                {
                    strMdfPhysicalName = Convert.ToString(cmd.ExecuteScalar());
                    // The data file's full path is cut back to its folder plus a trailing
                    // backslash, which XP_Restore puts in front of the new file names.
                    FileInfo fi = new FileInfo(strMdfPhysicalName);
                    strMdfPhysicalName = fi.Directory.ToString() + "\\";
                }
                catch
                {
                    return -1;
                }

                // The backup path is built from the client's executable folder, while RESTORE
                // reads the file on the server, so both machines must see the same path.
                FileInfo fi1 = new FileInfo(Application.ExecutablePath);
                string strBackupPath = fi1.Directory.ToString() + "\\";

                // FILELISTONLY returns one row per file in the backup, with its logical name and a
                // Type of D for data or L for log.
                cmd.CommandText = " restore FilelistOnly from disk = @DISK ";
                cmd.Parameters.AddWithValue("DISK", strBackupPath + "PaymentSMS.Sys");

                try
                {
                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet ds = new DataSet();
                    da.Fill(ds);
                    cmd.Parameters.Clear();
                    // Reads exactly the first two rows, data and log in either order. A file list
                    // with fewer rows throws and returns -1, and a first row of any other type
                    // leaves both names empty.
                    if (ds.Tables[0].Rows[0]["Type"].ToString() == "D")
                    {
                        sMdfLogicalName = ds.Tables[0].Rows[0]["LogicalName"].ToString();
                        sLdfLogicalName = ds.Tables[0].Rows[1]["LogicalName"].ToString();
                    }
                    else if (ds.Tables[0].Rows[0]["Type"].ToString() == "L")
                    {
                        sLdfLogicalName = ds.Tables[0].Rows[0]["LogicalName"].ToString();
                        sMdfLogicalName = ds.Tables[0].Rows[1]["LogicalName"].ToString();
                    }
                }
                catch
                {
                    return -1;
                }

                // Create stored procedure
                try
                {
                    // LIKE with no wildcard matches the name exactly, so only an existing
                    // XP_Restore is dropped before it is recreated.
                    cmd.CommandText = " if exists (select * from sysobjects where Name like 'XP_Restore') drop procedure [XP_Restore]";
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    return -1;

                }

                // RESTORE's file targets are built inside the procedure from its parameters, so
                // the paths reach the server as parameter values rather than as text in this
                // batch.
                string str = " CREATE Procedure XP_Restore ";
                str += " @DBName Varchar(500), ";
                str += " @DISK Varchar(500), ";
                str += " @SQLPath Varchar(500), ";
                str += " @TMdfName Varchar(500), ";
                str += " @TLogName Varchar(500) As ";
                str += " Declare @TMdfPath Varchar(500) ";
                str += " Declare @TLogPath Varchar(500) ";

                str += " Set @TMdfPath = @SQLPath + @DBName+'.mdf' ";
                str += " Set @TLogPath = @SQLPath +@DBName+'.ldf' ";

                str += " Restore Database @DBName From ";
                str += " Disk = @DISK With Replace, ";
                str += " Move @TMdfName To @TMdfPath, ";
                str += " Move @TLogName To @TLogPath ";

                cmd.CommandText = str;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    return -1;
                }

                // The DISK parameter was cleared after the file list query, so only the five
                // values below go to XP_Restore. XTIMEOUT still covers this long-running call.
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "XP_Restore";
                cmd.Parameters.AddWithValue("DBName", "PaymentSMS");
                cmd.Parameters.AddWithValue("DISK", strBackupPath + "PaymentSMS.Sys");
                cmd.Parameters.AddWithValue("SQLPath", strMdfPhysicalName);
                cmd.Parameters.AddWithValue("TMdfName", sMdfLogicalName);
                cmd.Parameters.AddWithValue("TLogName", sLdfLogicalName);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    return -1;
                }
                return 0;
            }
            catch
            {
                return -1;
            }
            finally
            {
                if (Connection != null)
                {
                    Connection.Close();
                    Connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns 0 when any TblOptions row holds the password, 1 when none does, and -1 when the
        /// connection or the query fails. Stored values are trimmed before the comparison but the
        /// argument is not, so " abc" never matches a stored "abc". Case sensitivity follows the
        /// column's collation.
        /// </summary>
        public static int Check_Login(string strConnectionString, string strPassWord)
        {
            SqlConnection Connection = null;
            try
            {
                Connection = new SqlConnection(strConnectionString);
                // When Open fails, the connection was never opened, so the early return needs no
                // close.
                Connection.Open();
            }
            catch
            {
                return -1;
            }

            int Count;
            SqlCommand cmd = new SqlCommand();
            cmd.CommandTimeout = XTIMEOUT;
            cmd.Connection = Connection;
            // COUNT(Password) counts only non-null stored passwords.
            cmd.CommandText = " Select Count(Password) From TblOptions Where Ltrim(Rtrim(PassWord)) = @PSW ";
            cmd.Parameters.AddWithValue("PSW", strPassWord);
            try
            {
                Count = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch
            {
                return -1;
            }
            finally
            {
                // The finally closes the connection on both the success and the failure path of
                // the query.
                Connection.Close();
            }
            if (Count > 0) return 0;
            else return 1;
        }

        /// <summary>
        /// Sets the same password on every row of TblOptions, since the update has no WHERE clause,
        /// and returns true even when the table is empty. Returns false when the connection or the
        /// update fails; the finally closes an open connection.
        /// </summary>
        public static bool ChangePass(string strConnectionString, string strPassWord)
        {
            SqlConnection Connection = null;
            try
            {
                Connection = new SqlConnection(strConnectionString);
                Connection.Open();
            }
            catch
            {
                return false;
            }

            SqlCommand cmd = new SqlCommand();
            cmd.CommandTimeout = XTIMEOUT;
            cmd.Connection = Connection;
            // The value goes through @PSW rather than into the SQL text, so every character of the
            // password is stored as given.
            cmd.CommandText = " Update TblOptions Set Password = @PSW ";
            cmd.Parameters.AddWithValue("PSW", strPassWord);
            try
            { 
                cmd.ExecuteNonQuery(); 
                return true; 
            }
            catch 
            { 
                return false; 
            }
            finally
            {
                if (Connection.State != System.Data.ConnectionState.Closed)
                    Connection.Close();
            }

        }

        /// <summary>
        /// Opens the shared Connection itself and closes it in finally, so it must be called while
        /// Connection is closed. Open on an already open connection throws and the empty catch
        /// hides that. The finally then still closes the connection that other methods expect to be
        /// open. Nothing tells the caller whether a row was deleted.
        /// </summary>
        public void Delete_Person(int idx)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandTimeout = XTIMEOUT;
            try
            {
                Connection.Open();
                cmd.Connection = Connection;
                cmd.CommandText = " Delete Tbl_Person Where ID = @IDX ";
                cmd.Parameters.AddWithValue("Idx", idx);
                cmd.ExecuteNonQuery();

            }
            catch (Exception )
            {

            }
            finally
            {
                cmd.Dispose();
                Connection.Close();
            }
        }

        /// <summary>
        /// Runs raw SQL text on Connection with no connection check and no parameters, returning
        /// false on any exception, including a closed connection. Create_DataBase, Drop_Procedure,
        /// Init_After_DB, Create_Temp and Check_For_Spy all go through it.
        /// </summary>
        public bool EXEC_SQL(string sSQL)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandTimeout = XTIMEOUT;
                try
                {
                    cmd.Connection = Connection;
                    cmd.CommandText = sSQL;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception )
                {
                    return false;
                }


            }
            return true;
        }

        /// <summary>
        /// Opens Connection itself, so the same closed-before-call rule as for Delete_Person
        /// applies. It reads the logical name of the file with FILEID 2 from the current database,
        /// truncates the PaymentSMS log with a log backup, and shrinks that file to a 2 MB target.
        /// Returns false on any failure, and the finally always closes the connection.
        /// </summary>
        public bool Truncate_LogFile()
        {

            try
            {
                Connection.Open();
                DataSet ds = new DataSet();
                SqlCommand cmd = new SqlCommand("select name,filename from sysfiles WHERE FILEID=2", Connection);
                cmd.CommandTimeout = XTIMEOUT;
                SqlDataAdapter daLogFile = new SqlDataAdapter(cmd);
                daLogFile.Fill(ds);
                string strLogName = ds.Tables[0].Rows[0][0].ToString().Trim();
                // Truncation runs before the shrink, so the shrink has freed space to release.
                cmd.CommandText = GetBKUPSQL();
                cmd.ExecuteNonQuery();
                cmd.CommandText = GetTruncateSQL(strLogName);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception )
            {
                return false;
            }
            finally
            {
                Connection.Close();
            }

        }

        /// <summary>
        /// Builds " dbcc shrinkfile(name,2)". The name is inserted as given, and 2 is the target
        /// size in megabytes.
        /// </summary>
        private string GetTruncateSQL(string strLogName)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(" dbcc shrinkfile(");
            builder.Append(strLogName);
            builder.Append(",");
            builder.Append(2);
            builder.Append(")");
            return builder.ToString();
        }
        /// <summary>
        /// Names PaymentSMS explicitly, so this targets that database whatever the connection's
        /// current database is.
        /// </summary>
        private string GetBKUPSQL()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("backup log ");
            builder.Append("PaymentSMS");
            builder.Append(" with truncate_only");
            return builder.ToString();
        }

        /// <summary>
        /// Keeps settings as FieldName/FieldValue rows in Options.xml, with the schema in
        /// OptionsSchem.xml, both in the startup folder. Missing files are first written from an
        /// empty two-column table. Each call reads the whole file, updates the row whose FieldName
        /// matches exactly or appends a new one, and rewrites the file. A value is therefore
        /// replaced rather than duplicated, and values are stored as strings.
        /// </summary>
        public static void Save_Options(string sOptName, string sValue)
        {
            string strPath = Application.StartupPath + "\\Options.xml";
            string strSchemPath = Application.StartupPath + "\\OptionsSchem.xml";

            DataSet ds = new DataSet();

            // Either file missing leads here, but only the missing one is written; an existing
            // file is left untouched.
            if (!File.Exists(strPath) || !File.Exists(strSchemPath))
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("FieldName", Type.GetType("System.String"));
                dt.Columns.Add("FieldValue", Type.GetType("System.String"));
                ds.Tables.Add(dt);
                if (!File.Exists(strSchemPath)) ds.WriteXmlSchema(strSchemPath);
                if (!File.Exists(strPath)) ds.WriteXml(strPath);
            }
            ds.ReadXmlSchema(strSchemPath);
            ds.ReadXml(strPath);
            DataView myView = ds.Tables[0].DefaultView;
            // DataView.Find searches on the Sort column, so the sort must be set before Find.
            myView.Sort = "FieldName";
            // Find returns the row's index in the sorted view, or -1 when no row has that name.
            int index = myView.Find(sOptName);
            if (index < 0)
            {
                DataRow row = ds.Tables[0].NewRow();
                row["FieldName"] = sOptName;
                row["FieldValue"] = sValue;
                ds.Tables[0].Rows.Add(row);
            }
            else
            {
                // Writing through the view changes the underlying table row.
                myView[index]["FieldName"] = sOptName;
                myView[index]["FieldValue"] = sValue;

            }
            ds.Tables[0].AcceptChanges();
            ds.WriteXml(strPath);

        }

        /// <summary>
        /// Returns the stored value for sOptName, or null when either file is missing or the name
        /// is absent. Nothing is created on a read.
        /// </summary>
        public static object Load_Options(string sOptName)
        {
            string strPath = Application.StartupPath + "\\Options.xml";
            string strSchemPath = Application.StartupPath + "\\OptionsSchem.xml";

            if (!File.Exists(strPath) || !File.Exists(strSchemPath))
            {
                return null;
            }

            using (DataSet ds = new DataSet())
            {
                ds.ReadXmlSchema(strSchemPath);
                ds.ReadXml(strPath);
                DataView myView = ds.Tables[0].DefaultView;
                myView.Sort = "FieldName";
                int index = myView.Find(sOptName);
                if (index < 0)
                {
                    return null;
                }
                else
                {
                    return myView[index]["FieldValue"];
                }
            }
        }

        /// <summary>
        /// Maps a missing option to "", so callers can compare strings without a null check.
        /// </summary>
        public static string Load_OptionStr(string sOptName)
        {
            object obj = Database.Load_Options(sOptName);
            if (obj == null) return "";
            return Convert.ToString(obj);
        }



        /// <summary>
        /// Adds or removes the value TS.M.S under the machine-wide Run key, so Windows starts the
        /// executable at logon for every user. Writing under HKEY_LOCAL_MACHINE needs
        /// administrative rights. That failure, and deleting a value that is not there, both throw
        /// and are swallowed.
        /// </summary>
        public static void Save_Autorun(bool bAutorun)
        {
            try
            {
                // CreateSubKey opens the Run key for writing and creates it if it is absent.
                RegistryKey crKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                if (bAutorun)
                {
                    crKey.SetValue("TS.M.S", Application.ExecutablePath);
                }
                else
                {
                    crKey.DeleteValue("TS.M.S");
                }

            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// True only when TS.M.S holds exactly the current executable path. A missing value makes
        /// GetValue return null, ToString then throws, and the catch returns false. CreateSubKey
        /// opens the key for writing, so without rights this also returns false.
        /// </summary>
        public static bool Load_Autorun()
        {
            try
            {
                RegistryKey crKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                return (crKey.GetValue("TS.M.S").ToString() == Application.ExecutablePath);
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the four connection settings through Save_Options. Any file error is swallowed,
        /// so earlier options may already be saved when a later one fails.
        /// </summary>
        public static void Save_SQL(string
              strServer, string strConType, string strUserName, string StrPassword)
        {
            try
            {
                Save_Options("SQLUser", strUserName);
                Save_Options("SQLPass", StrPassword);
                Save_Options("SQLType", strConType);
                Save_Options("SQLServerName", strServer);
            }
            catch (Exception )
            {
            }

        }
        /// <summary>
        /// Returns the saved server name and fills the ref arguments; every missing option reads as
        /// "".
        /// </summary>
        public static string Load_SQL(ref bool bIsSQL, ref string strUserName, ref string StrPassword)
        {
            string strServerName = "";
            string strConType = Load_OptionStr("SQLType");
            // Any other stored value, including "WIN" or none at all, sets bIsSQL to false.
            if (strConType == "SQL") bIsSQL = true;
            else bIsSQL = false;

            strUserName = Load_OptionStr("SQLUser");
            StrPassword = Load_OptionStr("SQLPass");
            strServerName = Load_OptionStr("SQLServerName");
            return strServerName;
        }


        /// <summary>
        /// Flags are saved as "Y" or "N" and the speed as decimal text, the forms
        /// Load_Modem_Options reads back.
        /// </summary>
        public static void Save_Modem_Options(string sPortName, string sSMSC, bool bUseSMSC, bool bUseMemory, int SpeedIdx)
        {
            Save_Options("PortName", sPortName);
            Save_Options("SMSC", sSMSC);
            Save_Options("SUSEMSC", bUseSMSC ? "Y" : "N");
            Save_Options("SUSEMEM", bUseMemory ? "Y" : "N");
            Save_Options("SPEED", SpeedIdx.ToString());
        }
        /// <summary>
        /// Returns the saved port name and fills the ref arguments. Any flag other than "Y",
        /// including a missing one, reads as false. A missing SPEED gives 9600. A stored value that
        /// is not a number throws out of this method, because nothing here catches it.
        /// </summary>
        public static string Load_Modem_Options(ref string sSMSC, ref bool bUseSMSC, ref bool bUseMemory, ref int SpeedIdx)
        {
            sSMSC = Load_OptionStr("SMSC");
            bUseSMSC = Load_OptionStr("SUSEMSC") == "Y" ? true : false;
            bUseMemory = Load_OptionStr("SUSEMEM") == "Y" ? true : false;
            object sp = Database.Load_Options("SPEED");            
            if (sp == null) SpeedIdx = 9600;
            else SpeedIdx = Convert.ToInt32(sp);
            return Database.Load_OptionStr("PortName");
        }

        /// <summary>
        /// Normalises three text boxes into a valid Persian-calendar date and writes it back with
        /// two-digit month and day. Text that does not parse takes the matching static fallback.
        /// The month is clamped to 1..12 and the day to 1..31 before the month-length rule below is
        /// applied.
        /// </summary>
        public static void Check_Date(ref System.Windows.Forms.TextBox TxDay, ref System.Windows.Forms.TextBox TxMonth,
      ref System.Windows.Forms.TextBox TxYear)
        {
            try
            {
                int iDay;
                try
                {
                    // Empty or non-numeric text makes Convert.ToInt32 throw, and the static
                    // fallback is used.
                    iDay = Convert.ToInt32(TxDay.Text);
                }
                catch
                {
                    iDay = Database.iDay;
                }

                int iMonth;
                try
                {
                    iMonth = Convert.ToInt32(TxMonth.Text);
                }
                catch
                {
                    iMonth = Database.iMonth;
                }

                int iYear;
                try
                {
                    iYear = Convert.ToInt32(TxYear.Text);
                }
                catch
                {
                    iYear = Database.iYear;
                }

                if (iMonth < 1) iMonth = 1;
                if (iMonth > 12) iMonth = 12;

                if (iDay < 1) iDay = 1;
                if (iDay > 31) iDay = 31;

                // The first six months keep up to 31 days. A 31st in months 7 to 11 becomes 30,
                // and in month 12 it becomes 29. Examples: day "31" in month "8" gives "30", day
                // "31" in month "12" gives "29", day "30" in month "12" stays "30", and day "0"
                // becomes "01" through the clamp above.
                if (iDay > 30 && iMonth > 6)
                {
                    if (iMonth != 12)
                        iDay = 30;
                    else iDay = 29;
                }


                // A year outside 1300 to 1400 falls back to iYear, as an unparsable one does.
                if (iYear < 1300 || iYear > 1400) iYear = Database.iYear;
                // The year is written without padding.
                TxYear.Text = Convert.ToString(iYear);
                // Two-digit padding gives the same shape that Format_Date_Str writes.
                TxMonth.Text = iMonth < 10 ? "0" + iMonth.ToString() : iMonth.ToString();
                TxDay.Text = iDay < 10 ? "0" + iDay.ToString() : iDay.ToString();
            }
            catch (Exception )
            {

            }
        }

        /// <summary>
        /// Joins elements 0, 1 and 2 with slashes and zero-pads the second and third below 10: 7
        /// and 3 become "07" and "03", while 11 stays "11". The first element is written as it is.
        /// An array with fewer than three elements throws.
        /// </summary>
        public static string Format_Date_Str(int[] inDateArray)
        {
            string sDate = Convert.ToString(inDateArray[0]) + "/";
            sDate += inDateArray[1] > 9 ? Convert.ToString(inDateArray[1]) + "/" : "0" + Convert.ToString(inDateArray[1]) + "/";
            sDate += inDateArray[2] > 9 ? Convert.ToString(inDateArray[2]) : "0" + Convert.ToString(inDateArray[2]);
            return sDate;
        }

        public static bool Check_Mobile_No(string sMobileNo)
        {
            return true;
        }

        /// <summary>
        /// Drops a stored procedure from the current database when one with that name exists; the
        /// result of EXEC_SQL is ignored.
        /// </summary>
        public void Drop_Procedure(string ProcedureName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" Declare @ProcName nvarchar(300) Set @ProcName = N'" + ProcedureName.Replace("'", "''") + "' ");
            sb.AppendLine(" IF OBJECT_ID(@ProcName, 'P') IS NOT NULL ");
            // Quotes in the name were doubled to keep the literal intact. PARSENAME keeps only the
            // last name part without brackets and QUOTENAME brackets it again, so "[SP_Rep_SMS]"
            // and "SP_Rep_SMS" both drop [SP_Rep_SMS].
            sb.AppendLine(" Begin Declare @DropSQL nvarchar(400) Set @DropSQL = N'Drop Procedure ' + QUOTENAME(PARSENAME(@ProcName, 1)) Exec(@DropSQL) End ");
            EXEC_SQL(sb.ToString());
        }
        /// <summary>
        /// Creates JALSATIX_DB and then switches Connection to it. Each table block drops and
        /// recreates its table, so rerunning this method wipes existing data. Tbl_Received has no
        /// existence check, so it fails if that table is already present.
        /// </summary>
        public bool Create_DataBase()
        {
            StringBuilder sb = new StringBuilder();
            // Runs on whatever database Connection is on, and fails if JALSATIX_DB already exists.
            if (!EXEC_SQL(" Create DataBase JALSATIX_DB "))
            {
                // Every failure branch closes the status message on Frm_Main.SELF before showing
                // its error, so that form must already exist.
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت بانک اطلاعاتی !");
                return false;
            }

            // Every statement that follows relies on Connection now pointing at JALSATIX_DB.
            SQL_PARAMS.DatabaseName = "JALSATIX_DB";
            // A failure to reopen here is not caught and throws to the caller.
            Connection.Close();
            Connection.ConnectionString = SQL_PARAMS.ToString();
            Connection.Open();

            // Once the drop has run, the IF NOT EXISTS below holds, so the table is recreated
            // empty.
            sb.Append(" IF  EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_Prog]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append(" DROP TABLE  [Tbl_Prog] ");

            sb.Append("  IF NOT EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_Prog]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append(" BEGIN ");
            sb.Append(" CREATE TABLE  [Tbl_Prog]( ");
            sb.Append(" 	[ProgID] [char](1) NOT NULL, ");
            sb.Append(" 	[ProgName] [nvarchar](40) NOT NULL ");
            sb.Append(" ) ON [PRIMARY] ");
            sb.Append(" END ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت جداول بانک اطلاعاتی !");
                return false;
            }
            sb.Remove(0, sb.Length);

            // The named default on XTime is removed first, then the table itself.
            sb.Append(" IF  EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[DF_Tbl_Send_XTime]') AND type = 'D') BEGIN ");
            sb.Append(" ALTER TABLE  [Tbl_Send] DROP CONSTRAINT [DF_Tbl_Send_XTime] END ");

            sb.Append(" IF  EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_Send]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append("	DROP TABLE  [Tbl_Send] ");

            sb.Append(" IF NOT EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_Send]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)");
            sb.Append(" BEGIN ");
            sb.Append(" CREATE TABLE  [Tbl_Send]( ");
            sb.Append(" 	[Mobile] [varchar](20) NOT NULL, ");
            sb.Append(" 	[SMS] [nvarchar](2000) NOT NULL, ");
            sb.Append(" 	[SMSType] [char](1) NOT NULL, ");
            sb.Append(" 	[ProgName] [char](1) NOT NULL, ");
            sb.Append(" 	[UserName] [nvarchar](30) NULL, ");
            sb.Append(" 	[ComputerName] [nvarchar](30) NULL, ");
            sb.Append(" 	[ExData] [nvarchar](30) NULL, ");
            sb.Append(" 	[ExData1] [nvarchar](30) NULL, ");
            sb.Append(" 	[XState] [char](1) NULL, ");
            sb.Append(" 	[TryToSend] [int] NULL, ");
			// IndexValue holds the checksum-based value that Check_For_Spy compares.
			sb.Append("     [IndexValue] [bigint] NULL, ");
            sb.Append(" 	[SendOrder] [int] NULL, ");
            // XTime defaults to getdate() and is the clustered primary key. Two inserts within the
            // same datetime tick therefore collide, and the second insert fails; Send_Sms_To_List
            // then tries again.
            sb.Append(" 	[XTime] [datetime] NOT NULL CONSTRAINT [DF_Tbl_Send_XTime]  DEFAULT (getdate()), ");
            sb.Append("  CONSTRAINT [PK_Tbl_Send] PRIMARY KEY CLUSTERED  ");
            sb.Append(" ( ");
            sb.Append(" 	[XTime] ASC ");
            sb.Append(" ) ON [PRIMARY] ");
            sb.Append(" ) ON [PRIMARY] ");
            sb.Append(" END ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت جداول بانک اطلاعاتی !");
                return false;
            }
            sb.Remove(0, sb.Length);


			// Same columns and XTime key as Tbl_Send, but nullable. Check_For_Spy moves rows that
			// fail the IndexValue check into this table.
			sb.Append(" IF  EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[DF_Tbl_ECopy_XTime]') AND type = 'D') BEGIN ");
            sb.Append(" ALTER TABLE  [Tbl_ECopy] DROP CONSTRAINT [DF_Tbl_ECopy_XTime] END ");

            sb.Append(" IF  EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_ECopy]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append("	DROP TABLE  [Tbl_ECopy] ");

            sb.Append(" IF NOT EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_ECopy]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)");
            sb.Append(" BEGIN ");
            sb.Append(" CREATE TABLE  [Tbl_ECopy]( ");
           
            sb.Append(" 	[Mobile] [varchar](20) NULL, ");
            sb.Append(" 	[SMS] [nvarchar](2000) NULL, ");
            sb.Append(" 	[SMSType] [char](1) NULL, ");
            sb.Append(" 	[ProgName] [char](1) NULL, ");
            sb.Append(" 	[UserName] [nvarchar](30) NULL, ");
            sb.Append(" 	[ComputerName] [nvarchar](30) NULL, ");
            sb.Append(" 	[ExData] [nvarchar](30) NULL, ");
            sb.Append(" 	[ExData1] [nvarchar](30) NULL, ");
            sb.Append(" 	[XState] [char](1) NULL, ");
            sb.Append(" 	[TryToSend] [int] NULL, ");
			sb.Append("     [IndexValue] [bigint] NULL, ");
            sb.Append(" 	[SendOrder] [int] NULL, ");
            sb.Append(" 	[XTime] [datetime] NOT NULL CONSTRAINT [DF_Tbl_ECopy_XTime]  DEFAULT (getdate()), ");
            sb.Append("  CONSTRAINT [PK_Tbl_ECopy] PRIMARY KEY CLUSTERED  ");
            sb.Append(" ( ");
            sb.Append(" 	[XTime] ASC ");
            sb.Append(" ) ON [PRIMARY] ");
            sb.Append(" ) ON [PRIMARY] ");
            sb.Append(" END ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت جداول بانک اطلاعاتی !");
                return false;
            }
            sb.Remove(0, sb.Length);
			
            // An identity key lets Tbl_SMS_Sent hold any number of rows per queued message. IsOk
            // takes SP_Save_SMS's @Failed value.
            sb.Append(" IF  EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_SMS_Sent]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append(" DROP TABLE  [Tbl_SMS_Sent] ");
            sb.Append(" IF NOT EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_SMS_Sent]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append("BEGIN ");
            sb.Append("CREATE TABLE  [Tbl_SMS_Sent]( ");
            sb.Append("	[IDX] [bigint] IDENTITY(1,1) NOT NULL, ");
            sb.Append("	[Mobile] [varchar](20) NOT NULL, ");
            sb.Append("	[SMS] [nvarchar](2000) NOT NULL, ");
            sb.Append("	[SMSType] [char](1) NOT NULL, ");
            sb.Append("	[ProgName] [char](1) NOT NULL, ");
            sb.Append("	[UserName] [nvarchar](30) NULL, ");
            sb.Append("	[ComputerName] [nvarchar](30) NULL, ");
            sb.Append("	[ExData] [nvarchar](30) NULL, ");
            sb.Append("	[ExData1] [nvarchar](30) NULL, ");
            sb.Append("	[TimeSent] [datetime] NULL, ");
            sb.Append("	[TryToSend] [int] NULL, ");
            sb.Append("	[TimeSentF] [nchar](10) NULL, ");
            // TimeKey keeps the XTime the row had in Tbl_Send.
            sb.Append("	[TimeKey] [datetime] NOT NULL, ");
            sb.Append("	[IsOk] [bit] NOT NULL, ");
            sb.Append("CONSTRAINT [PK_Tbl_SMS_Sent] PRIMARY KEY CLUSTERED  ");
            sb.Append("( ");
            sb.Append("	[IDX] ASC ");
            sb.Append(") ON [PRIMARY] ");
            sb.Append(") ON [PRIMARY] ");
            sb.Append("END ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت جداول بانک اطلاعاتی !");
                return false;
            }
            sb.Remove(0, sb.Length);

            sb.Append("	IF  EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_Users]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append("	DROP TABLE  [Tbl_Users] ");

            sb.Append(" IF NOT EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[Tbl_Users]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1) ");
            sb.Append(" BEGIN ");
            sb.Append(" CREATE TABLE  [Tbl_Users]( ");
            sb.Append(" 	[idx] [bigint] IDENTITY(1,1) NOT NULL, ");
            sb.Append(" 	[UserName] [varchar](20) NOT NULL, ");
            sb.Append(" 	[Password] [varchar](20) NOT NULL, ");
            sb.Append("  CONSTRAINT [PK_Tbl_Users] PRIMARY KEY CLUSTERED  ");
            sb.Append(" ( ");
            sb.Append(" 	[idx] ASC ");
            sb.Append(" ) ON [PRIMARY] ");
            sb.Append(" ) ON [PRIMARY] ");
            sb.Append(" END ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت جداول بانک اطلاعاتی !");
                return false;
            }
            sb.Remove(0, sb.Length);

            // RegDate gets its default in a separate statement after the table is created, so
            // SP_SaveIncoming can leave that column out.
            sb.AppendLine(" CREATE TABLE [dbo].[Tbl_Received]( ");
            sb.AppendLine(" [Idx] [bigint] IDENTITY(1,1) NOT NULL, ");
            sb.AppendLine(" [Mobile] [varchar](100) NULL, ");
            sb.AppendLine(" [SMSC] [varchar](100) NULL, ");
            sb.AppendLine(" [SMS] [nvarchar](2200) NULL, ");
            sb.AppendLine(" [MsgIndex] [int] NULL, ");
            sb.AppendLine(" [PartRef] [int] NULL, ");
            sb.AppendLine(" [PartSec] [int] NULL, ");
            sb.AppendLine(" [PartCnt] [int] NULL, ");
            sb.AppendLine(" [SmsDate] [datetime] NOT NULL, ");
            sb.AppendLine(" [RegDate] [datetime] NOT NULL, ");
            sb.AppendLine(" [Prepared] [bit] NULL, ");
            sb.AppendLine(" CONSTRAINT [PK_Tbl_Received] PRIMARY KEY CLUSTERED ");
            sb.AppendLine(" ( ");
            sb.AppendLine(" [Idx] ASC )");
            sb.AppendLine(" )ON [PRIMARY] ");
            sb.AppendLine(" ALTER TABLE [dbo].[Tbl_Received] ADD  CONSTRAINT [DF_Tbl_Received_RegDate]  DEFAULT (getdate()) FOR [RegDate] ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت جداول بانک اطلاعاتی !");
                return false;
            }
            sb.Remove(0, sb.Length);
            // CREATE PROCEDURE fails on an existing name, so each procedure is dropped first.
            Drop_Procedure("[SP_Rep_SMS]");
            sb.AppendLine(" CREATE Procedure  [SP_Rep_SMS] ");
            sb.AppendLine(" @FromDate varchar(10), ");
            sb.AppendLine(" @ToDate varchar(10) ");
            sb.AppendLine(" As ");
            sb.AppendLine(" Select A.Idx, A.Mobile, A.SMS, A.SMSType, A.UserName, A.ComputerName, A.ExData, ");
            sb.AppendLine(" A.ExData1, A.TimeSent, A.TryToSend, A.TimeSentF, A.TimeKey, A.IsOk, P.ProgName, ");
            // SmsStat turns IsOk into one of two labels, the first for 0 and the second for any
            // other value.
            sb.AppendLine(" Case Isok When 0 Then 'ارسال نشد' Else 'ارسال شد' End SmsStat, ");
            // TimeSentX joins hour, minute and second without padding, so 9:05:07 appears as
            // 9:5:7.
            sb.AppendLine(" Cast(DatePart(Hour,A.TimeSent) As Varchar)+':'+CAst(DatePart(Minute,A.TimeSent) As Varchar) ");
            sb.AppendLine(" +':'+Cast(DatePart(Second,A.TimeSent) As Varchar) TimeSentX ");
            sb.AppendLine(" From Tbl_SMS_Sent A Inner Join Tbl_Prog P On (A.ProgName = P.ProgId) ");
            // A NULL TimeSentF is compared as "", so such rows fall outside any range whose lower
            // bound is a date string.
            sb.AppendLine(" Where Isnull(TimeSentF,'') Between @FromDate And @ToDate ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت توابع بانک اطلاعاتی!");
                return false;
            }
            sb.Remove(0, sb.Length);

            Drop_Procedure("[SP_Save_SMS]");
            // The procedure text goes through sp_executesql because CREATE PROCEDURE must open its
            // own batch and cannot follow IF directly.
            sb.Append(" IF NOT EXISTS (SELECT * FROM  sysobjects WHERE id = OBJECT_ID(N'[SP_Save_SMS]') AND OBJECTPROPERTY(id,N'IsProcedure') = 1) ");
            sb.Append(" BEGIN ");
            sb.Append(" EXEC  sp_executesql @statement = N'CREATE Procedure  [SP_Save_SMS] ");
            sb.Append(" @XTime DateTime, ");
            sb.Append(" @Failed bit, ");
            sb.Append(" @TimeSent DateTime, ");
            sb.Append(" @TimeSentF varchar(10) ");
            sb.Append(" As ");
            sb.Append(" Declare @ERROR int ");
            sb.Append(" Set @ERROR = 0 ");
            sb.Append(" Begin Tran  Tran_Save_SMS ");
            sb.Append(" Insert Into Tbl_SMS_Sent(Mobile, SMS, SMSType, ProgName, UserName, ComputerName, ExData, ExData1, TimeSent, TryToSend, TimeSentF, TimeKey, IsOk) ");
            sb.Append(" Select Mobile, SMS, SMSType, ProgName, UserName, ComputerName, ExData,  "); 
            // @Failed, as Save_SMS passes it, lands in IsOk.
            sb.Append("        ExData1, @TimeSent , TryToSend, @TimeSentF , XTime TimeKey, @Failed ");
            sb.Append("        From Tbl_Send Where XTime = @Xtime ");
            // Only the insert's @@ERROR feeds @ERROR, so the commit or rollback decision rests on
            // the insert alone.
            sb.Append("       Set @ERROR = @ERROR + @@ERROR   ");
            // Removing the queued row keeps Get_One_New_Row from handing it out again.
            sb.Append(" Delete Tbl_Send Where XTime = @Xtime ");
            sb.Append(" If @ERROR = 0 ");
            sb.Append("   Commit Tran  Tran_Save_SMS ");
            sb.Append(" Else   ");
            sb.Append("   Rollback Tran  Tran_Save_SMS'  ");
            sb.Append(" END ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت توابع بانک اطلاعاتی!");
                return false;
            }
            sb.Remove(0, sb.Length);

            Drop_Procedure("[SP_SaveIncoming]");
            sb.AppendLine(" CREATE Procedure [SP_SaveIncoming](@Mobile varchar(100), ");
            sb.AppendLine(" @SMSC varchar(100), ");
            sb.AppendLine(" @SMS nvarchar(2200), ");
            sb.AppendLine(" @MsgIndex  int , ");
            sb.AppendLine(" @PartRef   int , ");
            sb.AppendLine(" @PartSec   int , ");
            sb.AppendLine(" @PartCnt   int , ");
            sb.AppendLine(" @SmsDate   datetime) ");
            sb.AppendLine(" As ");
            sb.AppendLine(" Insert Into Tbl_Received(Mobile, SMSC, SMS, MsgIndex, PartRef, PartSec, PartCnt, SmsDate) ");
            sb.AppendLine(" Values(@Mobile, @SMSC, @SMS, @MsgIndex, @PartRef, @PartSec, @PartCnt, @SmsDate) ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت توابع بانک اطلاعاتی!");
                return false;
            }
            sb.Remove(0, sb.Length);

            Drop_Procedure("[SP_Merge_Concatenate]");
            sb.AppendLine(" CREATE Procedure [SP_Merge_Concatenate] ");
            sb.AppendLine(" As ");
            sb.AppendLine(" Declare @PartRef int ");
            sb.AppendLine(" Declare @PartCnt int ");
            sb.AppendLine(" Declare @MobileNo varchar(100) ");
            sb.AppendLine(" Declare @i int ");            
            sb.AppendLine(" Declare Cur_Merge Cursor For ");
            // Rows with PartRef 0, meaning single messages or already merged ones, are left out.
            sb.AppendLine(" Select PartRef,PartCnt,Mobile From Tbl_Received Where PartRef != 0 ");
            sb.AppendLine(" Group By PartRef,PartCnt,Mobile ");
            // A group is taken only once all PartCnt parts have arrived.
            sb.AppendLine(" Having count(*) = Partcnt ");
            sb.AppendLine(" Open Cur_Merge ");
            sb.AppendLine(" Fetch Next From Cur_Merge Into @PartRef, @PartCnt, @MobileNo ");
            sb.AppendLine(" While @@Fetch_Status = 0 ");
            sb.AppendLine(" Begin ");
            sb.AppendLine(" Set @i = 2 ");
            sb.AppendLine(" while @i<=@PartCnt ");
            sb.AppendLine(" Begin ");
            // Parts are appended in PartSec order 2, 3 and so on, so the text is rebuilt in
            // sequence onto part 1.
            sb.AppendLine(" Update Tbl_Received Set SMS = SMS+ (Select Top 1 SMS From Tbl_Received T1 Where T1.PartRef = @PartRef And T1.PartSec = @i And Mobile = @MobileNo) ");
            sb.AppendLine(" Where Tbl_Received.PartRef = @PartRef And Tbl_Received.PartSec = 1 And Tbl_Received.Mobile = @MobileNo ");
            sb.AppendLine(" Set @i = @i + 1 ");
            sb.AppendLine(" End ");
            // Parts above 1 are deleted once their text sits on part 1.
            sb.AppendLine(" Delete From Tbl_Received Where Tbl_Received.PartRef = @PartRef And Tbl_Received.PartSec > 1 And Tbl_Received.Mobile = @MobileNo ");
            // Zeroing the part fields takes the merged row out of later cursor runs.
            sb.AppendLine(" Update Tbl_Received Set PartRef = 0  , PartSec = 0, PartCnt = 0 Where Tbl_Received.PartRef = @PartRef And Tbl_Received.PartSec = 1 And Tbl_Received.Mobile = @MobileNo ");
            sb.AppendLine(" Fetch Next From Cur_Merge Into @PartRef, @PartCnt, @MobileNo ");
            sb.AppendLine(" End ");
            sb.AppendLine(" Close Cur_Merge ");
            sb.AppendLine(" Deallocate Cur_Merge ");
            if (!EXEC_SQL(sb.ToString()))
            {
                Frm_Main.SELF.Close_Status_Message();
                FrmMessage.ShowMessage("خطا در ساخت توابع بانک اطلاعاتی!");
                return false;
            }
            // Tbl_Prog is seeded only after every table and procedure has been created.
            Init_After_DB();
            return true;

        }

        /// <summary>
        /// Seeds Tbl_Prog with the program codes X, A and M; Get_One_New_Row's join returns only
        /// queued rows that carry one of these codes. The database is named in full, so this works
        /// from any current database. Tbl_Prog has no key, so a second call inserts duplicates, and
        /// the join then yields one row per duplicate.
        /// </summary>
        public void Init_After_DB()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" Insert Into [JALSATIX_DB]..Tbl_Prog ([ProgID] ,[ProgName]) ");
            sb.AppendLine(" Values('X','نرم افزار پيامک نمونه') ");
            sb.AppendLine(" Insert Into [JALSATIX_DB]..Tbl_Prog ([ProgID] ,[ProgName]) ");
            sb.AppendLine(" Values('A','نرم افزار بانکداری آلفا') ");
            sb.AppendLine(" Insert Into [JALSATIX_DB]..Tbl_Prog ([ProgID] ,[ProgName]) ");
            sb.AppendLine(" Values('M','نرم افزار حسابداری بتا') ");
            EXEC_SQL(sb.ToString());
        }

        /// <summary>
        /// Creates the global temporary table ##JALSATIX, which other sessions on the same server
        /// can see while this session keeps it. SELECT INTO fails when the table already exists,
        /// and EXEC_SQL hides that failure.
        /// </summary>
        public void Create_Temp()
        {
            EXEC_SQL(" Select 'JALSATIX V 1.0.0 Copyright 2009' Identifier Into ##JALSATIX ");
        }

        /// <summary>
        /// Moves every Tbl_Send row whose IndexValue differs from checksum(SMS)+601508, the value
        /// Send_Sms_To_List stores, into Tbl_ECopy, then deletes it from Tbl_Send. A row whose text
        /// changed after queuing fails the test, as does a row inserted elsewhere without that
        /// value. A NULL IndexValue counts as 0.
        /// </summary>
        public void Check_For_Spy()
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                sb.Append(" Insert Into Tbl_ECopy(Mobile, SMS, SMSType, ProgName, UserName, ComputerName, ExData, ");
                // Each row keeps its own XTime, the key of both tables. The default would give all
                // rows of one copy the same time, and the copy would fail.
                sb.Append(" ExData1, XState, TryToSend, IndexValue, SendOrder, XTime) Select Mobile, SMS, SMSType, ProgName, UserName, ComputerName, ExData, ");
                sb.Append(" ExData1, XState, TryToSend, IndexValue, SendOrder, XTime From Tbl_Send ");
                sb.Append(" Where isnull(Indexvalue,0) != checksum(SMS)+601508 ");

                EXEC_SQL(sb.ToString());
                // Uses the same condition as the copy. It runs whatever the copy returned, so it
                // also removes rows the copy could not take.
                EXEC_SQL(" Delete From Tbl_Send Where isnull(Indexvalue,0) != checksum(SMS)+601508 ");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Succeeds only when the global temp tables ##RALVETRA_ACTIVE_USER and
        /// ##RALVETRA_PROG_COUNT exist on the same server and a matching row is present. These
        /// tables are created outside this class. A query failure returns null here and is treated
        /// as an absent lock.
        /// </summary>
        public bool Check_4_Lock()
        {
            // Looks in tempdb's catalog because global temporary tables live there.
            Object obj = Open_SQL_Scalar(" Select Count(*) from Tempdb..Sysobjects Where Name = '##RALVETRA_ACTIVE_USER' ");
            if (obj == null || Convert.ToInt32(obj) == 0)
            {
                // A missing table and a failed count both show this message and return false.
                FrmMessage.ShowMessage("قفل نرم افزار حسابداری بتا اجرا نشده !");
                return false;
            }
            // The lock table must hold a row whose [0x00] column starts with the literal in this
            // query.
            obj = Open_SQL_Scalar(" SELECT Count(*) from ##RALVETRA_PROG_COUNT  WHERE substring([0x00],1,16)='0x020x0E0x060x02' ");
            if (obj == null || Convert.ToInt32(obj) == 0)
            {
                FrmMessage.ShowMessage("قفل شما براي اين برنامه مقداردهی نشده است!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counts the running processes whose main module's ProductName is "JALSATIX", including
        /// this one. More than one means another copy is running, so the application exits.
        /// Processes whose modules cannot be read are skipped.
        /// </summary>
        public static bool Run_Once()
        {
            int iRunOnce = 0;
            Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    if (processes[i].MainModule.FileVersionInfo.ProductName == "JALSATIX")
                        iRunOnce++;
                }
                catch { }
            }
            if (iRunOnce > 1)
            {
                // Frm_Main.SELF must already be set when this runs, or this line throws.
                Frm_Main.SELF.CheckClose = false;
                Application.Exit();
                return false;
            }
            return true;
        }

    }
}
