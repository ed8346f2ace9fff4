/*
 * Four adapters each fill one AccDataSet table from a SQL query through their own SqlConnection,
 * which is created without a connection string, so callers must set Connection.ConnectionString
 * before calling Fill. SqlDataAdapter opens a closed connection for the fill and closes it again.
 * It adds columns from the result to a table that has none and returns the number of rows added.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace JallaVo.AccDataSetTableAdapters
{
    public class SIHotelCodesTableAdapter
    {
        private SqlConnection _connection = new SqlConnection();

        public SqlConnection Connection
        {
            get { return _connection; }
        }

        public int Fill(AccDataSet.SIHotelCodesDataTable dataTable)
        {
            return new SqlDataAdapter("Select * From SIHotelCodes", Connection).Fill(dataTable);
        }
    }

    public class SAIParametersTableAdapter
    {
        private SqlConnection _connection = new SqlConnection();

        public SqlConnection Connection
        {
            get { return _connection; }
        }

        public int Fill(AccDataSet.SAIParametersDataTable dataTable, String ParameterType)
        {
            SqlDataAdapter adapter = new SqlDataAdapter("Select * From SAIParameters Where ParameterType=@ParameterType", Connection);
            // The filter goes in as a VarChar parameter rather than being pasted into the SQL
            // text, so only rows whose ParameterType equals the given value are read.
            adapter.SelectCommand.Parameters.Add("ParameterType", SqlDbType.VarChar).Value = ParameterType;
            return adapter.Fill(dataTable);
        }
    }

    public class SIOperatorCodesTableAdapter
    {
        private SqlConnection _connection = new SqlConnection();

        public SqlConnection Connection
        {
            get { return _connection; }
        }

        public int Fill(AccDataSet.SIOperatorCodesDataTable dataTable)
        {
            return new SqlDataAdapter("Select * From SIOperatorCodes", Connection).Fill(dataTable);
        }
    }

    public class SIIncExpCodesTableAdapter
    {
        private SqlConnection _connection = new SqlConnection();

        public SqlConnection Connection
        {
            get { return _connection; }
        }

        public int Fill(AccDataSet.SIIncExpCodesDataTable dataTable)
        {
            return new SqlDataAdapter("Select * From SIIncExpCodes", Connection).Fill(dataTable);
        }
    }
}
