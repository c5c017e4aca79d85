// Stand-in for SQL Server Management Objects (SMO): only the members that UpdateDataBase calls.
// ServerConnection runs everything as plain SQL batches on the SqlConnection it is given.
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        private readonly SqlConnection connection;

        public ServerConnection(SqlConnection connection)
        {
            this.connection = connection;
        }

        public void BeginTransaction()
        {
            ExecuteNonQuery("BEGIN TRANSACTION");
        }

        public void CommitTransaction()
        {
            ExecuteNonQuery("COMMIT TRANSACTION");
        }

        public void RollBackTransaction()
        {
            ExecuteNonQuery("ROLLBACK TRANSACTION");
        }

        // One batch per stretch between lines that hold only GO.
        public void ExecuteNonQuery(string sqlCommand)
        {
            foreach (string batch in Regex.Split(sqlCommand, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    using (SqlCommand command = new SqlCommand(batch, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(Microsoft.SqlServer.Management.Common.ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public Microsoft.SqlServer.Management.Common.ServerConnection ConnectionContext { get; private set; }
    }
}
