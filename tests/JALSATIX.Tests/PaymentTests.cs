/*
 * Runs the SQL Server operations of Database against a PaymentSMS database that PaymentFixture
 * restores once for the whole class. Tests open their own connections through Open and check
 * results with scalar queries, sometimes from a second connection so that only committed changes
 * count. AnswerMessages lets a test call code that shows FrmMessage by pressing its accept button
 * from a Windows Forms timer.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JALSATIX.Tests
{
    /// <summary>
    /// Restores PaymentSMS.Sys from the program's folder as the database PaymentSMS.
    /// </summary>
    public class PaymentFixture
    {
        public int iRestore;
        public string strMaster;
        public string strPayment;

        public PaymentFixture()
        {
            // Both settings are passed to new Database as connection strings: one to master, from
            // which the restore runs, and one to the restored database.
            strMaster = ServerFixture.Settings("master").ToString();
            strPayment = ServerFixture.Settings("PaymentSMS").ToString();
            // The restore result is stored rather than asserted here, so that RestoreBackup can
            // check it.
            iRestore = Database.Restore_Backup(strMaster);
        }
    }

    public class PaymentTests : IClassFixture<PaymentFixture>
    {
        readonly PaymentFixture fx;

        public PaymentTests(PaymentFixture fixture)
        {
            fx = fixture;
        }

        Database Open(string strConnection)
        {
            Database db = new Database(strConnection);
            db.Connection.Open();
            return db;
        }

        [Fact]
        public void RestoreBackup()
        {
            Assert.Equal(0, fx.iRestore);
            // The restored TblOptions is expected to hold exactly one row.
            Assert.Equal(1, Convert.ToInt32(Open(fx.strPayment).Open_SQL_Scalar(" Select Count(*) From TblOptions ")));
            // A second restore while PaymentSMS already exists is expected to return -1.
            Assert.Equal(-1, Database.Restore_Backup(fx.strMaster));
        }

        [Fact]
        public void LoginAndChangePassword()
        {
            // The test expects 0 for a matching password, 1 for a wrong one and -1 when no
            // connection can be made.
            Assert.Equal(0, Database.Check_Login(fx.strPayment, ""));
            // The password is saved with spaces around it, yet "secret" logs in afterwards, so the
            // surrounding spaces must not count.
            Assert.True(Database.ChangePass(fx.strPayment, "  secret "));
            Assert.Equal(0, Database.Check_Login(fx.strPayment, "secret"));
            Assert.Equal(1, Database.Check_Login(fx.strPayment, ""));
            // Nothing listens on port 1 of the loopback address, and the two-second timeout keeps
            // the failed connect short.
            Assert.Equal(-1, Database.Check_Login(Database.Create_ConnectionString("127.0.0.1,1", "PaymentSMS", "SQL", "sa", "sa") + ";Connection Timeout=2", "secret"));
        }

        [Fact]
        public void DeletePerson()
        {
            Database db = Open(fx.strPayment);
            // Parameter names and values are passed as parallel arrays.
            Assert.True(db.Execute_SQL(" Insert Into Tbl_Person (ID) Values(@ID) ", new object[] { "ID" }, new object[] { 7 }));
            // The delete runs on its own connection, so the count on db sees it only once it is
            // committed.
            new Database(fx.strPayment).Delete_Person(7);
            Assert.Equal(0, Convert.ToInt32(db.Open_SQL_Scalar(" Select Count(*) From Tbl_Person Where ID = 7 ")));
        }

        [Fact]
        public void TruncateLogFile()
        {
            Database db = Open(fx.strPayment);
            // The insert makes sure the log file has content before truncation.
            db.Execute_SQL(" Insert Into Tbl_Person (ID) Values(1) ", new object[0], new object[0]);
            // Row FILEID 2 in sysfiles is the database's log file, whose path is read so its size
            // can be checked on disk.
            string strLog = Convert.ToString(db.Open_SQL_Scalar(" select filename from sysfiles WHERE FILEID=2 "));
            Assert.True(new FileInfo(strLog).Length > 0);
            Assert.True(new Database(fx.strPayment).Truncate_LogFile());
            Assert.Equal(0, new FileInfo(strLog).Length);
        }

        [Fact]
        public void TempTableLivesWithItsConnection()
        {
            Database other = Open(fx.strPayment);
            Func<int> Count = () => Convert.ToInt32(other.Open_SQL_Scalar(" Select Count(*) from Tempdb..Sysobjects Where Name = '##JALSATIX' "));
            Func<int> CountOnceClosed = () =>
            {
                // Polls up to 50 times at 100 ms intervals, about five seconds, for the global
                // temp table to disappear.
                for (int i = 0; i < 50 && Count() > 0; i++) Thread.Sleep(100);
                return Count();
            };
            Assert.Equal(0, CountOnceClosed()); // the session of an earlier start may still be ending
            Database db = Open(fx.strMaster);
            db.Create_Temp();
            Assert.Equal(1, Count());
            db.Connection.Close();
            // Close returns the connection to the pool with its session still open, which would
            // keep ##JALSATIX alive. Clearing the pool ends the session.
            SqlConnection.ClearPool(db.Connection);
            Assert.Equal(0, CountOnceClosed());
        }

        /// <summary>
        /// Runs the action and clicks OK on each FrmMessage that it shows, as a user would.
        /// Returns whether one was shown.
        /// </summary>
        internal static bool AnswerMessages(Action action)
        {
            bool bShown = false;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 200;
                // A Windows Forms timer ticks on the UI thread only while messages are pumped, as
                // during a modal dialog. The action must therefore show its form modally, or the
                // tick never runs.
                timer.Tick += delegate
                {
                    foreach (Form frm in Application.OpenForms)
                        if (frm is FrmMessage)
                        {
                            bShown = true;
                            ((Button)frm.AcceptButton).PerformClick();
                            // Only one form is answered per tick, and any further ones are handled
                            // on later ticks.
                            return;
                        }
                };
                timer.Start();
                action();
            }
            return bShown;
        }

        [Fact]
        public void LicenceLockRefuses()
        {
            Database db = Open(fx.strPayment);
            bool bLock = true;
            // On the restored database, Check_4_Lock is expected to show a message and return
            // false.
            Assert.True(AnswerMessages(delegate { bLock = db.Check_4_Lock(); }));
            Assert.False(bLock);
        }
    }
}
