/*
 * Base class for writing to SQL Server through ADO.NET, where subclasses supply the actual SQL
 * steps. Each public operation opens a new connection, begins one transaction, runs the subclass
 * steps against the protected connection and transaction fields, then commits or rolls back and
 * always closes. CreateDatabase first makes sure the database exists through a server-level
 * connection, and only then creates tables and views inside the database. Failures are rethrown as
 * SysazoCustomException wrapping the innermost exception.
 */
using Errors;
using ParserInterfaces;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DataAccessLayer
{
    public abstract class AbstractAdoDal
    {
        #region Constructor
        /// <summary>
        /// The connection string, which includes the database, is built once here and reused by
        /// every later Open call.
        /// </summary>
        public AbstractAdoDal(DatabaseInfo databaseInfo)
        {
            dbInfo = databaseInfo;
            connectionString = ConnectionStringBuilder.BuildWithDatabase(dbInfo);
        }
        #endregion

        #region Data Members
        private string connectionString;
        protected DatabaseInfo dbInfo;
        /// <summary>
        /// Connection and transaction are set only while SaveData or CreateDbObjects is running;
        /// the abstract methods must issue their commands through these two fields.
        /// </summary>
        protected SqlConnection connection;
        protected SqlTransaction transaction;
        #endregion

        #region Private Methods
        /// <summary>
        /// Each call replaces the connection field with a new connection, so Open and Close must
        /// stay paired within one operation.
        /// </summary>
        private void Open()
        {
            connection = new SqlConnection(connectionString);
            connection.Open();
        }

        private void Close()
        {
            connection.Close();
        }

        /// <summary>
        /// Runs once per event inside the open transaction; returning false marks the batch as
        /// failed without stopping it or rolling it back.
        /// </summary>
        protected abstract bool Execute(AuditEvent evt);
        #endregion

        #region Public Methods
        public virtual bool SaveData(IEnumerable<AuditEvent> auditEvents)
        {
            Open();
            var status = true;
            // The transaction starts after Open, so all events in the batch commit or roll back
            // together.
            transaction = connection.BeginTransaction();
            try
            {
                foreach (AuditEvent evt in auditEvents)
                {
                    // A false from any event is kept; the later events still run.
                    status &= Execute(evt);
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Rolling back undoes the writes of every event in the batch, not only the one
                // that threw.
                transaction.Rollback();
                status = false;
                throw new SysazoCustomException("Error in saving the data to the database", SysazoCustomException.GetInnermostException(ex));
            }
            finally
            {
                // Runs on success and on failure, so the connection is released even when the
                // wrapped exception propagates.
                Close();
            }
            return status;
        }

        public void CreateDatabase()
        {
            //// create the database if it doesn't exist
            using SqlConnection sqlConnection = new SqlConnection(ConnectionStringBuilder.BuildWithoutDatabase(dbInfo));
            // This connection names no database, because the target database may not exist yet.
            sqlConnection.Open();
            SqlCommand sqlCommand = sqlConnection.CreateCommand();
            string databaseName = dbInfo.DatabaseName ?? string.Empty;
            // The existence check uses the @name parameter, but CREATE DATABASE needs the name as
            // an identifier, so each ']' is doubled to keep it inside the brackets; for example,
            // a]b becomes [a]]b]. A null name becomes an empty string.
            sqlCommand.CommandText = "IF NOT EXISTS (SELECT name FROM sysdatabases WHERE name = @name) create database [" + databaseName.Replace("]", "]]") + "] COLLATE SQL_Latin1_General_CP1_CI_AS";
            sqlCommand.Parameters.AddWithValue("@name", databaseName);
            sqlCommand.ExecuteNonQuery();
            sqlConnection.Close();

            //// create the tables and views
            CreateDbObjects();
        }

        /// <summary>
        /// Tables run before views in one transaction, so a failure in either step leaves neither
        /// of them committed.
        /// </summary>
        private void CreateDbObjects()
        {
            Open();
            transaction = connection.BeginTransaction();
            try
            {
                ExecuteTables();
                ExecuteViews();
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new SysazoCustomException("Error in creating the tables in the database", SysazoCustomException.GetInnermostException(ex));
            }
            finally
            {
                Close();
            }
        }

        protected abstract void ExecuteTables();
        protected abstract void ExecuteViews();
        #endregion
    }
}
