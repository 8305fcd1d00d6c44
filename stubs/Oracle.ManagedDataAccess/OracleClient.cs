// Stand-in for Oracle's managed driver (Oracle.ManagedDataAccess), which is not served here: only the
// members DbPatrol calls. No Oracle server can be had either, so every call is carried on through
// System.Data.SqlClient to the stand-in database server in stubs/TdsServer, which answers the Oracle queries.
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Oracle.ManagedDataAccess.Client {
    public class OracleConnection : DbConnection {
        internal readonly SqlConnection Inner = new SqlConnection();
        string cs;

        public OracleConnection(string connectionString) { ConnectionString = connectionString; }

        // Data Source=host:port/SID as ConnString builds it -> Data Source=host,port with the SID as database
        public override string ConnectionString {
            get { return cs; }
            set {
                cs = value;
                var b = new DbConnectionStringBuilder { ConnectionString = value };
                object user, password; // left out of the string when empty
                b.TryGetValue("User Id", out user); b.TryGetValue("Password", out password);
                string[] src = b["Data Source"].ToString().Split('/');
                string[] hp = src[0].Split(':');
                // The indexers on b throw when Data Source or Connection Timeout is missing, while
                // Oracle's driver accepts a string without Connection Timeout.
                Inner.ConnectionString = new SqlConnectionStringBuilder {
                    DataSource = hp[0] + (hp.Length > 1 ? "," + hp[1] : ""),
                    InitialCatalog = src.Length > 1 ? src[1] : "",
                    UserID = (string)user ?? "", Password = (string)password ?? "",
                    ConnectTimeout = int.Parse(b["Connection Timeout"].ToString()) }.ConnectionString;
            }
        }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        /// <summary>
        /// Returns a SqlTransaction where Oracle's driver returns an OracleTransaction.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new OracleCommand { Connection = this }; }
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    public class OracleCommand : DbCommand {
        internal readonly SqlCommand Inner = new SqlCommand();
        OracleConnection conn;

        public override string CommandText { get { return Inner.CommandText; } set { Inner.CommandText = value; } }
        public override int CommandTimeout { get { return Inner.CommandTimeout; } set { Inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return Inner.CommandType; } set { Inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return Inner.UpdatedRowSource; } set { Inner.UpdatedRowSource = value; } }
        protected override DbConnection DbConnection {
            get { return conn; }
            set { conn = (OracleConnection)value; Inner.Connection = conn == null ? null : conn.Inner; }
        }
        protected override DbParameterCollection DbParameterCollection { get { return Inner.Parameters; } }
        protected override DbTransaction DbTransaction { get { return Inner.Transaction; } set { Inner.Transaction = (SqlTransaction)value; } }
        public override void Cancel() { Inner.Cancel(); }
        public override int ExecuteNonQuery() { return Inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Inner.ExecuteScalar(); }
        public override void Prepare() { Inner.Prepare(); }
        /// <summary>
        /// Gives a SqlParameter, not the OracleParameter that Oracle's driver creates, so Oracle
        /// types such as OracleDbType cannot be set on it.
        /// </summary>
        protected override DbParameter CreateDbParameter() { return Inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Inner.ExecuteReader(behavior); }
    }

    public class OracleDataAdapter : DbDataAdapter {
        public OracleDataAdapter(OracleCommand selectCommand) { SelectCommand = selectCommand; }
    }
}
