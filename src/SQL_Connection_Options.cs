using System;

namespace JALSATIX
{
    /// <summary>
    /// The settings of the SQL Server connection. ToString() gives the connection string.
    /// </summary>
    class SQL_Connection_Options
    {
        public string ServerName;
        /// <summary>"WIN" or "SQL", as Create_ConnectionString expects.</summary>
        public string LoginType;
        public string UserID;
        public string Password;
        public string DatabaseName;

        public SQL_Connection_Options(string strServerName, string strLoginType, string strUserID, string strPassword, string strDatabaseName)
        {
            ServerName = strServerName;
            LoginType = strLoginType;
            UserID = strUserID;
            Password = strPassword;
            DatabaseName = strDatabaseName;
        }

        public override string ToString()
        {
            return Database.Create_ConnectionString(ServerName, DatabaseName, LoginType, UserID, Password);
        }
    }
}
