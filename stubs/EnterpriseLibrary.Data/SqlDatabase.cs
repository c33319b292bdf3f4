// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (Enterprise Library's Data Access Application Block),
// which NuGet does not serve here. It holds only the members that Truck Tracker Service calls, and does their
// work over System.Data.SqlClient.
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase
    {
        private string strConn;

        public SqlDatabase(string ConnectionString)
        {
            strConn = ConnectionString;
        }

        public DbCommand GetStoredProcCommand(string StoredProcedureName)
        {
            SqlCommand cmd = new SqlCommand(StoredProcedureName);
            cmd.CommandType = CommandType.StoredProcedure;
            return cmd;
        }

        public void AddInParameter(DbCommand Command, string Name, DbType Type, object Value)
        {
            DbParameter prm = Command.CreateParameter();
            prm.ParameterName = Name;
            prm.DbType = Type;
            prm.Value = Value;
            Command.Parameters.Add(prm);
        }

        // The reader closes its connection when it is closed.
        public IDataReader ExecuteReader(DbCommand Command)
        {
            SqlConnection conn = Open(Command);
            try
            {
                return Command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        public object ExecuteScalar(DbCommand Command)
        {
            using (Open(Command))
            {
                return Command.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(DbCommand Command)
        {
            using (Open(Command))
            {
                return Command.ExecuteNonQuery();
            }
        }

        private SqlConnection Open(DbCommand Command)
        {
            SqlConnection conn = new SqlConnection(strConn);
            conn.Open();
            Command.Connection = conn;
            return conn;
        }
    }
}
