/*
 * Exercises the static Database helpers that keep settings in option files in the program folder,
 * along with its date helpers. Each OptionsTests instance first calls ProgramFolder.Prepare, so
 * the shipped files are in Application.StartupPath before any Load or Save call. Tests run one at
 * a time because they share those files and the static date fields of Database. Each settings test
 * writes values and reads them back, and the SQL test restores the earlier values in a finally
 * block.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALSATIX.Tests
{
    /// <summary>
    /// The program reads its files from Application.StartupPath, which under dotnet test is the
    /// test host's folder, so each run first copies the shipped ones there.
    /// </summary>
    static class ProgramFolder
    {
        /// <summary>
        /// Set once the copy has succeeded, so later test instances in the same run keep the files,
        /// and the changes, that earlier tests made.
        /// </summary>
        static bool bReady;

        public static void Prepare()
        {
            if (bReady) return;
            // Copies from the test assembly's output folder and overwrites (true), so every run
            // starts from the shipped contents rather than copies edited by an earlier run.
            foreach (string f in new string[] { "Options.xml", "OptionsSchem.xml", "PaymentSMS.Sys" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(Application.StartupPath, f), true);
            bReady = true;
        }
    }

    public class OptionsTests
    {
        public OptionsTests()
        {
            ProgramFolder.Prepare();
        }

        [Fact]
        public void SaveOptionsThenLoadAndUpdate()
        {
            // Saving an existing key again must replace its value: the test expects "two", not a
            // second entry.
            Database.Save_Options("TestOption", "one");
            Assert.Equal("one", Database.Load_Options("TestOption"));
            Database.Save_Options("TestOption", "two");
            Assert.Equal("two", Database.Load_OptionStr("TestOption"));
            // A missing key gives null from Load_Options but an empty string from Load_OptionStr.
            Assert.Null(Database.Load_Options("NoSuchOption"));
            Assert.Equal("", Database.Load_OptionStr("NoSuchOption"));
        }

        [Fact]
        public void SaveSqlThenLoadSql()
        {
            // The current SQL settings are read first so that the finally block can write them
            // back, even when an assertion fails.
            bool bIsSQL = false;
            string strUser = "", strPass = "";
            string strServer = Database.Load_SQL(ref bIsSQL, ref strUser, ref strPass);
            try
            {
                Database.Save_SQL("otherhost", "WIN", "u1", "p1");
                bool bTestSQL = true;
                string u = "", p = "";
                // bTestSQL starts as true, so the false check below shows that the mode "WIN" was
                // really loaded.
                Assert.Equal("otherhost", Database.Load_SQL(ref bTestSQL, ref u, ref p));
                Assert.False(bTestSQL);
                Assert.Equal("u1", u);
                Assert.Equal("p1", p);
            }
            finally
            {
                // A loaded true maps back to "SQL" and false maps back to "WIN", the same strings
                // Save_SQL accepts.
                Database.Save_SQL(strServer, bIsSQL ? "SQL" : "WIN", strUser, strPass);
            }
        }

        [Fact]
        public void ModemOptionsDefaultThenSaved()
        {
            // Non-default starting values show that the load overwrites every ref argument. The
            // test relies on the freshly copied Options.xml holding no modem settings.
            string sSMSC = "x";
            bool bUseSMSC = true, bUseMemory = true;
            int iSpeed = 0;
            // With nothing saved, the port comes back empty and the speed as 9600.
            Assert.Equal("", Database.Load_Modem_Options(ref sSMSC, ref bUseSMSC, ref bUseMemory, ref iSpeed));
            Assert.Equal(9600, iSpeed);
            Assert.Equal("", sSMSC);
            Assert.False(bUseSMSC);

            Database.Save_Modem_Options("COM3", "+989120000000", true, false, 4);
            Assert.Equal("COM3", Database.Load_Modem_Options(ref sSMSC, ref bUseSMSC, ref bUseMemory, ref iSpeed));
            Assert.Equal("+989120000000", sSMSC);
            Assert.True(bUseSMSC);
            Assert.False(bUseMemory);
            Assert.Equal(4, iSpeed);
        }

        [Fact]
        public void CheckDateClampsAndPads()
        {
            // Check_Date falls back to these static fields when a box holds no valid number, so
            // they are set before each call.
            Database.iDay = 5;
            Database.iMonth = 7;
            Database.iYear = 1399;
            TextBox day = new TextBox(), month = new TextBox(), year = new TextBox();
            day.Text = "x"; month.Text = "3"; year.Text = "1399";
            // Day "x" is not a number, so it becomes iDay 5, padded to "05". Month "3" is padded
            // to "03".
            Database.Check_Date(ref day, ref month, ref year);
            Assert.Equal("05", day.Text);
            Assert.Equal("03", month.Text);
            Assert.Equal("1399", year.Text);

            day.Text = "31"; month.Text = "12";
            Database.Check_Date(ref day, ref month, ref year);
            // In month 12 of 1399, day 31 is clamped to 29.
            Assert.Equal("29", day.Text);
            day.Text = "31"; month.Text = "8";
            Database.Check_Date(ref day, ref month, ref year);
            // In month 8, day 31 is clamped to 30.
            Assert.Equal("30", day.Text);
            day.Text = "0"; month.Text = "13";
            Database.Check_Date(ref day, ref month, ref year);
            // Out-of-range values move to the nearest bound: day 0 becomes "01" and month 13
            // becomes "12".
            Assert.Equal("01", day.Text);
            Assert.Equal("12", month.Text);
        }

        [Fact]
        public void PersianDateFormatted()
        {
            // Format_Date_Str takes a year, month, day array and zero-pads month and day to two
            // digits.
            Assert.Equal("1399/07/05", Database.Format_Date_Str(Persia.Calendar.ConvertToPersian(new DateTime(2020, 9, 26)).ArrayType));
            Assert.Equal("1402/12/29", Database.Format_Date_Str(new int[] { 1402, 12, 29 }));
        }

        [Fact]
        public void AutorunSavedAndRemoved()
        {
            Database.Save_Autorun(true);
            Assert.True(Database.Load_Autorun());
            Database.Save_Autorun(false);
            Assert.False(Database.Load_Autorun());
        }
    }
}
