// Stand-in for SharePoint Server: the portal context and its analytics database session. SQL Server cannot be
// had here: the session opens the connection string it is given (appSettings "AnalyticsConnectionString") and
// runs the command on it, so the caller sees the error when no server answers.
using System.Configuration;
using System.Data.SqlClient;

namespace Microsoft.SharePoint.Portal
{
    public static class PortalApplication
    {
        public static PortalContext GetContext()
        {
            return new PortalContext();
        }
    }

    public class PortalContext
    {
        private AnalyticsSqlSession AnalyticsSqlSession
        {
            get { return new AnalyticsSqlSession(ConfigurationManager.AppSettings["AnalyticsConnectionString"]); }
        }
    }

    public class AnalyticsSqlSession
    {
        private readonly string _connectionString;

        internal AnalyticsSqlSession(string connectionString)
        {
            _connectionString = connectionString;
        }

        public SqlDataReader ExecuteReader(SqlCommand command)
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            connection.Open();
            command.Connection = connection;
            return command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
        }
    }
}
