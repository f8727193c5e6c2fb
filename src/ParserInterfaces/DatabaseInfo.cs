using System;

namespace ParserInterfaces
{
    /// <summary>
    /// Where the audit database lives and how to sign in to it. TableName is the table that
    /// AdoDal.SaveData inserts into.
    /// </summary>
    public class DatabaseInfo
    {
        public String ServerName { get; set; }

        public String DatabaseName { get; set; }

        public String TableName { get; set; }

        public String UserName { get; set; }

        public String Password { get; set; }

        public bool WindowsAuthentication { get; set; }
    }
}
