/*
 * Runs the program's start-up in the main window's Load handler. It stores today's Persian date in
 * Database's static fields and connects on master. It then creates JALSATIX_DB or switches to it,
 * as Check_DataBase reports, makes temporary data and checks the lock. Every failure ends in
 * Close_Start, which turns off the exit question before closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Persia;

namespace JALSATIX
{
    /// <summary>
    /// The main window. Its start connects to the server, creates JALSATIX_DB when it is missing
    /// and checks the licence lock.
    /// </summary>
    class Frm_Main : Form
    {
        /// <summary>
        /// Holds the most recently constructed window; the constructor sets it first, so other code
        /// can reach the form.
        /// </summary>
        public static Frm_Main SELF;
        /// <summary>
        /// While true, closing the window asks the user to confirm.
        /// </summary>
        public bool CheckClose = true;
        private Label lblStatus;

        public Frm_Main()
        {
            SELF = this;
            Text = "JALSATIX";
            RightToLeft = RightToLeft.Yes;
            ClientSize = new Size(480, 300);

            lblStatus = new Label();
            lblStatus.Text = "در حال ساخت بانک اطلاعاتی ...";
            lblStatus.Dock = DockStyle.Bottom;
            lblStatus.Visible = false;
            Controls.Add(lblStatus);

            Load += new EventHandler(Frm_Main_Load);
            FormClosing += new FormClosingEventHandler(Frm_Main_FormClosing);
        }

        public void Close_Status_Message()
        {
            lblStatus.Visible = false;
        }

        private void Close_Start()
        {
            CheckClose = false;
            Close();
        }

        private void Frm_Main_Load(object sender, EventArgs e)
        {
            // When Database.Run_Once gives false, the handler returns before any connection is
            // made, and the window stays open.
            if (!Database.Run_Once()) return;

            int[] Today = Calendar.ConvertToPersian(DateTime.Now).ArrayType;
            Database.iYear = Today[0];
            Database.iMonth = Today[1];
            Database.iDay = Today[2];

            bool bIsSQL = false;
            string strUserName = "";
            string strPassword = "";
            string strServer = Database.Load_SQL(ref bIsSQL, ref strUserName, ref strPassword);
            // The connection first targets master, since JALSATIX_DB may not exist yet; bIsSQL
            // picks the SQL or WIN mode string.
            Database.SQL_PARAMS = new SQL_Connection_Options(strServer, bIsSQL ? "SQL" : "WIN", strUserName, strPassword, "master");
            Database db;
            try
            {
                db = new Database(Database.SQL_PARAMS.ToString());
                db.Connection.Open();
                int iCheck = db.Check_DataBase();
                // -2 leads to creating the database with the status line shown, 0 to reconnecting
                // on JALSATIX_DB, and any other value keeps the master connection.
                if (iCheck == -2)
                {
                    lblStatus.Visible = true;
                    if (!db.Create_DataBase())
                    {
                        Close_Start();
                        return;
                    }
                    Close_Status_Message();
                }
                else if (iCheck == 0)
                {
                    Database.SQL_PARAMS.DatabaseName = "JALSATIX_DB";
                    db.Connection.Close();
                    db.Connection.ConnectionString = Database.SQL_PARAMS.ToString();
                    db.Connection.Open();
                }
            }
            catch
            {
                // Any exception from opening, checking or creating lands here and ends the start.
                FrmMessage.ShowMessage("ارتباط با سرور بانک اطلاعاتی برقرار نشد !");
                Close_Start();
                return;
            }

            // These two calls are outside the try, so their exceptions bypass the connection
            // message above.
            db.Create_Temp();
            if (!db.Check_4_Lock()) Close_Start();
        }

        private void Frm_Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Button2 makes No the default, and any answer but Yes cancels the close.
            if (CheckClose && MessageBox.Show("آیا از برنامه خارج می شوید؟", "JALSATIX", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != DialogResult.Yes)
                e.Cancel = true;
        }
    }
}
