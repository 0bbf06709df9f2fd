using System.Data.Common;

namespace Elvidor.Persistent.Internal
{
    /// <summary>
    /// 整个程序共用的一条数据库连接，调用者通过ModuleInterface.ExecuteDbFunctionResult加锁使用
    /// </summary>
    class CommonDbAccess
    {
        private readonly DbConnection _connection;

        public CommonDbAccess(DbProviderFactory factory, string filePath)
        {
            _connection = OpenConnection(factory, filePath);
        }

        public DbCommand CreateCommand()
        {
            return _connection.CreateCommand();
        }

        internal static DbConnection OpenConnection(DbProviderFactory factory, string filePath)
        {
            DbConnectionStringBuilder builder = factory.CreateConnectionStringBuilder();
            builder["Data Source"] = filePath;

            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = builder.ConnectionString;
            connection.Open();
            return connection;
        }
    }
}
