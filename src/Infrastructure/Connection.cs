/*
 * Opens a SQL Server connection for a supported database type code as soon as it is constructed.
 * Implicit conversions expose it so that a Connection can be passed wherever a DbConnection or
 * SqlConnection is expected, as Command does.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace Dorbera.Tecnologia.EscalaSwarm.Infrastructure
{
  internal class Connection : IDisposable
  {
    private DbConnection _connection;
    public readonly bool IsOracle;
    
    public Connection(int databaseType, string connectionString)
    {
      switch (databaseType)
      {
        case (int)DatabaseType.MSSQL2000:
        case (int)DatabaseType.MSSQL2005:
        case (int)DatabaseType.MSSQL2008:
        case (int)DatabaseType.MSSQL2012:
        case (int)DatabaseType.MSSQL2014:
          _connection = new SqlConnection(connectionString);
          _connection.Open();
          IsOracle = false;
          break;
        default:
          // Any other type code throws before a connection is created.
          throw new Exception("Tipo de base inválido para fazer a conexão.");
      }
    }

    public void Dispose()
    {
      if (IsOracle == false)
      {
        // Empties the pool tied to this connection's string before disposing, so its pooled
        // physical connections are discarded instead of reused.
        SqlConnection.ClearPool(this);
      }
      
      _connection.Dispose();
    }

    public static implicit operator DbConnection(Connection connection)
    {
      return connection._connection;
    }
    
    public static implicit operator SqlConnection(Connection connection)
    {
      return (SqlConnection)connection._connection;
    }
  }
}
