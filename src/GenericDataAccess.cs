/*
 * Runs commands against SQL Server through ADO.NET. SqlCreateCommand returns a command on a new
 * connection that is not yet open. ExecuteSelectCommand and ExecuteScalar open that connection,
 * run the command and close it in finally, even when the command throws.
 * ExecuteSelectCommandTransection neither opens nor closes the connection, so its state stays with
 * the caller, as a transaction needs.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace JallaVo
{
    public static class GenericDataAccess
    {
        public static SqlCommand SqlCreateCommand(String connStr)
        {
            SqlConnection conn = new SqlConnection(connStr);
            // The command is the only holder of the new connection, so callers reach it through
            // command.Connection.
            return conn.CreateCommand();
        }

        public static DataTable ExecuteSelectCommand(SqlCommand command)
        {
            DataTable table = new DataTable();
            try
            {
                command.Connection.Open();
                new SqlDataAdapter(command).Fill(table);
            }
            finally
            {
                command.Connection.Close();
            }
            return table;
        }

        public static object ExecuteScalar(SqlCommand command)
        {
            try
            {
                command.Connection.Open();
                return command.ExecuteScalar();
            }
            finally
            {
                command.Connection.Close();
            }
        }

        public static DataTable ExecuteSelectCommandTransection(SqlCommand command)
        {
            DataTable table = new DataTable();
            // SqlDataAdapter.Fill opens a closed connection only for the fill and leaves an
            // already open one open.
            new SqlDataAdapter(command).Fill(table);
            return table;
        }
    }
}
