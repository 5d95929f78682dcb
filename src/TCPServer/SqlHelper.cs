using System;
using System.Data;
using System.Data.SqlClient;

namespace TCPServer
{
    /// <summary>
    /// One SQL Server connection on DbSettings.ConnectionString.
    /// CheckOpenConnection returns -1 when this helper's connection is already open, 0 when opening
    /// fails and 1 when it opened.
    /// </summary>
    public class SqlHelper
    {
        private SqlConnection conn;

        public int CheckOpenConnection()
        {
            if (conn != null && conn.State == ConnectionState.Open)
            {
                return -1;
            }
            try
            {
                conn = new SqlConnection(DbSettings.ConnectionString);
                conn.Open();
                return 1;
            }
            catch (Exception)
            {
                conn = null;
                return 0;
            }
        }

        public void CloseConnection()
        {
            if (conn != null)
            {
                conn.Close();
                conn = null;
            }
        }
    }
}
