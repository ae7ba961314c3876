/*
 * Exercises Database against a running server the way the program's start does. The class fixture
 * runs once: it connects on master with the stored settings, records Check_DataBase, then creates
 * JALSATIX_DB. xUnit then builds a fresh DatabaseTests for every test, and each test opens its own
 * connection and empties Tbl_Send first. The tests cover queueing, handing out, try counts,
 * archiving, Persian-date reports, merging incoming parts and failure results, all on one shared
 * database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;
using Persia;
using Xunit;

namespace JALSATIX.Tests
{
    /// <summary>
    /// Joins the server as the start does: SQL_PARAMS from Load_SQL on master, a Database on its
    /// string, then Create_DataBase while JALSATIX_DB is missing.
    /// </summary>
    public class ServerFixture
    {
        /// <summary>
        /// Connect requires -2 here and 0 once the database exists, so the fixture must start
        /// against a data folder without JALSATIX_DB.
        /// </summary>
        public int iCheckBefore;
        public bool bCreated;

        /// <summary>The connection settings that the start reads, on the given database.</summary>
        internal static SQL_Connection_Options Settings(string strDataBase)
        {
            ProgramFolder.Prepare();
            bool bIsSQL = false;
            string strUser = "", strPass = "";
            string strServer = Database.Load_SQL(ref bIsSQL, ref strUser, ref strPass);
            // Load_SQL reports through bIsSQL whether SQL login is used, which picks the "SQL" or
            // "WIN" mode string; user and password come back in the same call.
            return new SQL_Connection_Options(strServer, bIsSQL ? "SQL" : "WIN", strUser, strPass, strDataBase);
        }

        public ServerFixture()
        {
            // This starts on master. Every test later builds its connection from SQL_PARAMS, and
            // CreateDataBase expects that connection on JALSATIX_DB, so the tests rely on
            // Create_DataBase leaving SQL_PARAMS there.
            Database.SQL_PARAMS = Settings("master");
            Database db = new Database(Database.SQL_PARAMS.ToString());
            db.Connection.Open();
            iCheckBefore = db.Check_DataBase();
            bCreated = db.Create_DataBase();
        }
    }

    public class DatabaseTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture fx;
        readonly Database db;
        /// <summary>
        /// Empty name and value arrays for calls that take no parameters; Open_SQL is also called
        /// with null for both.
        /// </summary>
        static readonly object[] NoParams = new object[0];

        public DatabaseTests(ServerFixture fixture)
        {
            fx = fixture;
            db = new Database(Database.SQL_PARAMS.ToString());
            db.Connection.Open();
            // All tests share one database, so the queue is emptied before each test. Later checks
            // such as the XState read in CountTriesAndSetState have no Where clause and rely on
            // this.
            db.Execute_SQL(" Delete From Tbl_Send ", NoParams, NoParams);
        }

        /// <summary>
        /// Returns the queued row's XTime, which Add_Try_To_Send, Set_SMSState and Save_SMS take as
        /// the row's key. The text must be unique in Tbl_Send, since only the first matching row is
        /// read.
        /// </summary>
        DateTime Queue(string sMobile, string sSMS)
        {
            Assert.True(db.Send_Sms_To_List(sMobile, sSMS, false));
            return Convert.ToDateTime(db.Open_SQL(" Select XTime From Tbl_Send Where SMS = @SMS ", new object[] { "SMS" }, new object[] { sSMS }).Tables[0].Rows[0][0]);
        }

        [Fact]
        public void Connect()
        {
            Assert.Equal(-2, fx.iCheckBefore);
            Assert.Equal(0, db.Check_Connection());
            Assert.Equal(0, db.Check_DataBase());
            db.Connection.Close();
            Assert.Equal(-1, db.Check_Connection());
        }

        [Fact]
        public void StartStopsAtLicenceLock()
        {
            Frm_Main frm = new Frm_Main();
            // The main form runs on this thread through AnswerMessages, and the checks below read
            // the static state that its start left behind.
            Assert.True(PaymentTests.AnswerMessages(delegate { Application.Run(frm); }));
            Assert.False(frm.CheckClose);
            Assert.Equal("JALSATIX_DB", Database.SQL_PARAMS.DatabaseName);
            Assert.Equal(Calendar.ConvertToPersian(DateTime.Now).ArrayType, new int[] { Database.iYear, Database.iMonth, Database.iDay });
            Database.SELF.Connection.Close();
            // The form's connection is closed and its pool cleared, so no pooled connection from
            // the form's run stays open to the server.
            SqlConnection.ClearPool(Database.SELF.Connection);
        }

        [Fact]
        public void CreateDataBase()
        {
            Assert.True(fx.bCreated);
            Assert.Equal("JALSATIX_DB", db.Connection.Database);
            // User tables and procedures come back sorted by name, so the expected string is in
            // alphabetical order.
            DataTable dt = db.Open_SQL(" Select Name From sysobjects Where type = 'U' Or type = 'P' Order By Name ", null, null).Tables[0];
            Assert.Equal("SP_Merge_Concatenate SP_Rep_SMS SP_Save_SMS SP_SaveIncoming Tbl_ECopy Tbl_Prog Tbl_Received Tbl_Send Tbl_SMS_Sent Tbl_Users",
                string.Join(" ", Array.ConvertAll(dt.Select(), r => r[0].ToString())));
            dt = db.Open_SQL(" Select ProgID From Tbl_Prog Order By ProgID ", null, null).Tables[0];
            // Concatenated in ProgID order: three seeded programs, A, M and X.
            Assert.Equal("AMX", string.Concat(Array.ConvertAll(dt.Select(), r => r[0].ToString())));
        }

        [Fact]
        public void QueueMessage()
        {
            // With true the row is queued with SMSType F and SendOrder 1000. Queue passes false,
            // which gives type E for the second number.
            Assert.True(db.Send_Sms_To_List("09120000001", "سلام", true));
            db.Check_For_Spy();
            DataRow row = db.Open_SQL(" Select SMSType, ProgName, SendOrder From Tbl_Send Where Mobile = @Mobile ",
                new object[] { "Mobile" }, new object[] { "09120000001" }).Tables[0].Rows[0];
            Assert.Equal("F", row["SMSType"]);
            Assert.Equal("X", row["ProgName"]);
            Assert.Equal(1000, row["SendOrder"]);
            Queue("09120000002", "Hello");
            Assert.Equal("E", db.Open_SQL_Scalar(" Select SMSType From Tbl_Send Where Mobile = '09120000002' "));
            // Ten numbers with the same text all stay queued, so identical text is not merged
            // across different mobiles.
            for (int i = 0; i < 10; i++)
                Assert.True(db.Send_Sms_To_List("0913000000" + i, "list", false));
            Assert.Equal(10, Convert.ToInt32(db.Open_SQL_Scalar(" Select Count(*) From Tbl_Send Where SMS = 'list' ")));
        }

        [Fact]
        public void HandOutNextMessage()
        {
            string sMobile = "", sType = "", sProg = "";
            DateTime dt = DateTime.MinValue;
            // An empty queue yields an empty string.
            Assert.Equal("", db.Get_One_New_Row(ref sMobile, ref sType, ref dt, ref sProg));

            Queue("09120000003", "first");
            // The pauses keep each row's XTime apart, since rows are told apart and handed back by
            // it.
            Thread.Sleep(10);
            Assert.True(db.Execute_SQL(" Insert Into Tbl_Send (Mobile, SMS, SMSType, ProgName, SendOrder, IndexValue) Values(@Mobile, @SMS, 'F', 'X', 2000, CheckSum(@SMS)+601508) ",
                new object[] { "Mobile", "SMS" }, new object[] { "09120000004", "urgent" }));
            DateTime dtUrgent = Convert.ToDateTime(db.Open_SQL_Scalar(" Select XTime From Tbl_Send Where SendOrder = 2000 "));
            Thread.Sleep(10);
            Assert.True(db.Execute_SQL(" Insert Into Tbl_Send (Mobile, SMS, SMSType, ProgName, SendOrder) Values('09120000005', 'spy', 'E', 'X', 5000) ", NoParams, NoParams));
            Thread.Sleep(10);
            Assert.True(db.Execute_SQL(" Insert Into Tbl_Send (Mobile, SMS, SMSType, ProgName, SendOrder) Values('09120000005', 'spy', 'E', 'X', 5000) ", NoParams, NoParams));

            // "urgent" (SendOrder 2000) comes out ahead of "first" (1000), although "first" was
            // queued earlier. The two identical "spy" rows (5000, type E) are not returned; after
            // the call both have left Tbl_Send and both are in Tbl_ECopy.
            Assert.Equal("urgent", db.Get_One_New_Row(ref sMobile, ref sType, ref dt, ref sProg));
            Assert.Equal("09120000004", sMobile);
            Assert.Equal("F", sType);
            Assert.Equal("X", sProg);
            Assert.Equal(dtUrgent, dt);
            Assert.Equal(0, Convert.ToInt32(db.Open_SQL_Scalar(" Select Count(*) From Tbl_Send Where SMS = 'spy' ")));
            Assert.Equal(2, Convert.ToInt32(db.Open_SQL_Scalar(" Select Count(*) From Tbl_ECopy Where SMS = 'spy' ")));
        }

        [Fact]
        public void CountTriesAndSetState()
        {
            DateTime dt = Queue("09120000006", "try");
            // Each call returns the row's new try count, 1 and then 2. An XTime that matches no
            // row gives -1.
            Assert.Equal(1, db.Add_Try_To_Send(dt));
            Assert.Equal(2, db.Add_Try_To_Send(dt));
            Assert.Equal(-1, db.Add_Try_To_Send(dt.AddDays(-1)));
            db.Set_SMSState("S", dt);
            // There is no Where clause because Tbl_Send holds only this row.
            Assert.Equal("S", db.Open_SQL_Scalar(" Select XState From Tbl_Send "));
        }

        [Fact]
        public void GeneralCallsFailOnBadStatement()
        {
            Assert.True(db.EXEC_SQL(" Update Tbl_Users Set UserName = 'x' Where idx = 0 "));
            Assert.Equal("X", db.Open_SQL(" Select ProgID From Tbl_Prog Where ProgName = @Name ",
                new object[] { "Name" }, new object[] { "نرم افزار پيامک نمونه" }).Tables[0].Rows[0][0]);
            // Failures come back as false or null rather than exceptions, for every general entry
            // point.
            Assert.False(db.Execute_SQL(" Update NoSuchTable Set X = 1 ", NoParams, NoParams));
            Assert.Null(db.Open_SQL(" Select * From NoSuchTable ", null, null));
            Assert.Null(db.Open_SQL_Scalar(" Select X From NoSuchTable "));
            Assert.False(db.EXEC_SQL(" Delete From NoSuchTable "));
        }
        [Fact]
        public void ArchiveSentMessage()
        {
            DateTime dt = Queue("09120000007", "archived");
            // Archiving moves the row: Tbl_Send becomes empty, and Tbl_SMS_Sent gets today's
            // Persian date string in TimeSentF and the queue XTime in TimeKey.
            Assert.True(db.Save_SMS(dt, false));
            Assert.Equal(0, Convert.ToInt32(db.Open_SQL_Scalar(" Select Count(*) From Tbl_Send ")));
            DataRow row = db.Open_SQL(" Select TimeSentF, TimeKey, Mobile From Tbl_SMS_Sent Where SMS = 'archived' ", null, null).Tables[0].Rows[0];
            Assert.Equal(Database.Format_Date_Str(Calendar.ConvertToPersian(DateTime.Now).ArrayType), row["TimeSentF"]);
            Assert.Equal(dt, row["TimeKey"]);
            Assert.Equal("09120000007", row["Mobile"]);
            db.Connection.Close();
            // Save_SMS on a closed connection returns false instead of throwing.
            Assert.False(db.Save_SMS(dt, false));
        }

        [Fact]
        public void ReportByPersianDate()
        {
            Assert.True(db.Save_SMS(Queue("09120000008", "went out"), false));
            // Passing true as the second argument marks the row as not sent, which the report
            // shows as "ارسال نشد".
            Assert.True(db.Save_SMS(Queue("09120000009", "failed"), true));
            Assert.True(db.Save_SMS(Queue("09120000010", "last year"), false));
            // Moving one row to 1300/01/01 keeps it out of today's report, and it is then the only
            // row in the 1300 range.
            db.Execute_SQL(" Update Tbl_SMS_Sent Set TimeSentF = '1300/01/01' Where SMS = 'last year' ", NoParams, NoParams);
            string sToday = Database.Format_Date_Str(Calendar.ConvertToPersian(DateTime.Now).ArrayType);

            DataTable dt = db.Rep_SMS(sToday, sToday).Tables[0];
            DataRow row = dt.Select("SMS = 'went out'")[0];
            Assert.Equal("ارسال شد", row["SmsStat"]);
            Assert.Equal("نرم افزار پيامک نمونه", row["ProgName"]);
            DateTime dtSent = Convert.ToDateTime(row["TimeSent"]);
            // TimeSentX joins hour, minute and second without zero padding, for example 9:5:3.
            Assert.Equal(dtSent.Hour + ":" + dtSent.Minute + ":" + dtSent.Second, row["TimeSentX"]);
            Assert.Equal("ارسال نشد", dt.Select("SMS = 'failed'")[0]["SmsStat"]);
            Assert.Empty(dt.Select("SMS = 'last year'"));
            Assert.Single(db.Rep_SMS("1300/01/01", "1300/12/29").Tables[0].Rows);
        }

        [Fact]
        public void IncomingPartsMerged()
        {
            DateTime dtNow = DateTime.Now;
            // Two parts with reference 7 arrive second part first, (7, 2, 2) before (7, 1, 2), and
            // are joined in part order into "Hello!". The lone part of reference 8 has no partner
            // and stays unmerged.
            Assert.True(db.Save_Incoming("09120000011", "+989120000000", "lo!", 1, 7, 2, 2, dtNow, ""));
            Assert.True(db.Save_Incoming("09120000011", "+989120000000", "Hel", 2, 7, 1, 2, dtNow, ""));
            Assert.True(db.Save_Incoming("09120000012", "+989120000000", "half", 3, 8, 1, 2, dtNow, ""));
            Assert.True(db.Merge_Concatenate());

            DataTable dt = db.Open_SQL(" Select SMS, PartRef, PartSec, PartCnt From Tbl_Received Where Mobile = @Mobile ",
                new object[] { "Mobile" }, new object[] { "09120000011" }).Tables[0];
            Assert.Single(dt.Rows);
            Assert.Equal("Hello!", dt.Rows[0]["SMS"]);
            // A merged message has PartRef, PartSec and PartCnt all reset to 0.
            Assert.Equal("0 0 0", dt.Rows[0]["PartRef"] + " " + dt.Rows[0]["PartSec"] + " " + dt.Rows[0]["PartCnt"]);
            Assert.Equal(8, db.Open_SQL(" Select PartRef From Tbl_Received Where Mobile = '09120000012' ", null, null).Tables[0].Rows[0][0]);
        }
    }
}
