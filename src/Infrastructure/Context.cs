/*
 * Carries the database settings that Service decodes from the external tool's output and turns
 * them into open Connections. Service deserializes it once at start, then calls CreateConnection
 * for each timer pass and for the stop.
 */
using System;

namespace Dorbera.Tecnologia.EscalaSwarm.Infrastructure
{
  internal class Context
  {
    private string _databaseName;
    private int _databaseType;
    private int _oracleConnectionType;
    private string _pass;
    private string _serverName;
    private string _user;

    /// <summary>
    /// There is no parameterless constructor, so Json.NET fills the fields through these
    /// parameters, matched by name.
    /// </summary>
    public Context(string databaseName, int databaseType, int oracleConnectionType, string pass, string serverName, string user)
    {
      _databaseName = databaseName;
      _databaseType = databaseType;
      _oracleConnectionType = oracleConnectionType;
      _pass = pass;
      _serverName = serverName;
      _user = user;
    }
    
    public Connection CreateConnection(string connectionName)
    { 
      string connectionString = "";

      switch (_databaseType)
      {
        case (int)DatabaseType.MSSQL2000:
        case (int)DatabaseType.MSSQL2005:
        case (int)DatabaseType.MSSQL2008:
        case (int)DatabaseType.MSSQL2012:
        case (int)DatabaseType.MSSQL2014:
          // The connection name becomes the Application Name, so each connection is labelled with
          // the service name that Service passes in.
          connectionString = "Application Name=" + connectionName + "; Server=" + _serverName + "; Database=" + _databaseName + "; Uid=" + _user + "; Pwd=" + _pass + ";";

          break;
        default:
          throw new Exception("Tipo de base inválido para fazer a conexão.");
      }
      
      return new Connection(_databaseType, connectionString);
    }
  }
}
