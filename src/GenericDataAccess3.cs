using System;
using System.Data;
using System.Data.SqlClient;

namespace JallaVo
{
    public static class GenericDataAccess3
    {
        public static int ExecuteNonQuery(SqlCommand command)
        {
            return command.ExecuteNonQuery();
        }

        public static DataTable ExecuteSelectCommand(SqlCommand command)
        {
            return GenericDataAccess.ExecuteSelectCommandTransection(command);
        }
    }
}
