/*
 * Builds SQL Server connection strings from DatabaseInfo with SqlConnectionStringBuilder. Both
 * methods set the server and the authentication mode in the same way; only the first one also
 * selects the database.
 */
using ParserInterfaces;
using System.Data.SqlClient;

namespace DataAccessLayer
{
    public static class ConnectionStringBuilder
    {
        public static string BuildWithDatabase(DatabaseInfo dbInfo)
        {
            SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
            connectionString.DataSource = dbInfo.ServerName;
            connectionString.IntegratedSecurity = dbInfo.WindowsAuthentication;
            // With Windows authentication the user name and password are left unset, so any values
            // held in dbInfo are ignored.
            if (!dbInfo.WindowsAuthentication)
            {
                connectionString.UserID = dbInfo.UserName;
                connectionString.Password = dbInfo.Password;
            }
            connectionString.InitialCatalog = dbInfo.DatabaseName;
            return connectionString.ConnectionString;
        }

        /// <summary>
        /// For connecting to the server before the database exists, as CreateDatabase does.
        /// </summary>
        public static string BuildWithoutDatabase(DatabaseInfo dbInfo)
        {
            SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();
            connectionString.DataSource = dbInfo.ServerName;
            connectionString.IntegratedSecurity = dbInfo.WindowsAuthentication;
            if (!dbInfo.WindowsAuthentication)
            {
                connectionString.UserID = dbInfo.UserName;
                connectionString.Password = dbInfo.Password;
            }
            return connectionString.ConnectionString;
        }
    }
}
