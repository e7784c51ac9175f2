/*
 * Wraps a SqlCommand for the repositories. SQL text builds up piece by piece in a StringBuilder
 * and parameters are attached as they are added. Only Exec or Open copy the text into CommandText
 * and run it. ClearText empties both the text and the parameters so the same instance can run a
 * second statement.
 */
using System;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;

namespace Dorbera.Tecnologia.EscalaSwarm.Infrastructure
{
  internal class Command : IDisposable
  {
    private SqlCommand _sqlCommand;
    private StringBuilder _stringBuilder;
    private bool _isOracle;
    
    public Command(Connection connection)
    {
      _isOracle = connection.IsOracle;
      _stringBuilder = new StringBuilder();
      CreateDbCommand(connection);
    }

    public void AddText(string text)
    {
      // Appended verbatim with no separator, so callers supply the spaces between fragments.
      _stringBuilder.Append(text);
    }

    public void ClearText()
    {
      if (_isOracle == false)
      {
        _sqlCommand.Parameters.Clear();
      }
      
      _stringBuilder.Length = 0;
    }
    
    private void CreateDbCommand(Connection connection)
    {
      if (_isOracle == false)
      {
        _sqlCommand = new SqlCommand();
        // Assigns through Connection's implicit conversion to SqlConnection, so the command runs
        // on the connection that is already open.
        _sqlCommand.Connection = connection;
      }
    }

    public void AddParam(string name, DbType type, object value)
    {
      if (_isOracle == false)
      {
        var sqlParameter = new SqlParameter();
        sqlParameter.DbType = type;
        sqlParameter.ParameterName = name;
        sqlParameter.Value = value;
        
        _sqlCommand.Parameters.Add(sqlParameter);
      }
    }

    public void Exec()
    {
      if (_isOracle == false)
      {
        _sqlCommand.CommandText = _stringBuilder.ToString();
        _sqlCommand.ExecuteNonQuery(); 
      }
    }

    public DbDataReader Open()
    {
      if (_isOracle)
      {
        return null;
      }

      _sqlCommand.CommandText = _stringBuilder.ToString();
      // The caller owns the returned reader and closes it.
      return _sqlCommand.ExecuteReader();
    }

    public void Dispose()
    {
      if (_isOracle == false)
      {
        _sqlCommand.Dispose();
      }
    }
  }
}
