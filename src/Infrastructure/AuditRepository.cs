/*
 * Reads and updates rows of MS_LOGINAUDITORIA through the Command wrapper on a connection owned by
 * the caller. GetRunning turns every running audit row of one server process under a named
 * orchestrator service into Audit objects. Update writes back the fields that
 * Audit.SetFinishedStatus changes. Each call builds, runs and disposes its own Command, so the
 * repository keeps no state besides the connection, which it never opens or closes.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Dorbera.Tecnologia.EscalaSwarm.Infrastructure
{
  internal class AuditRepository
  {
    private readonly Connection _connection;
    
    public AuditRepository(Connection connection)
    {
      _connection = connection;
    }
    
    public IEnumerable<Audit> GetRunning(int processHandle, string serviceName)
    {
      using (var command = new Command(_connection))
      {
        // Each fragment starts or ends with a space because AddText concatenates fragments without
        // separators.
        command.AddText("SELECT A.DATALOGIN DATALOGIN, ");
        command.AddText("       A.DATALOGOUT DATALOGOUT, ");
        command.AddText("       A.HANDLE HANDLE, ");
        command.AddText("       A.PID PID, ");
        command.AddText("       A.QUANTIDADEDIA QUANTIDADEDIA, ");
        command.AddText("       A.STATUS STATUS, ");
        command.AddText("       A.STATUSDATA STATUSDATA, ");
        command.AddText("       A.TOTALHORA TOTALHORA, ");
        command.AddText("       A.ULTIMAATUALIZACAO ULTIMAATUALIZACAO ");
        command.AddText("  FROM MS_LOGINAUDITORIA A ");
        // The join drops audits that belong to another orchestrator service, even when they share
        // the same process handle.
        command.AddText(" INNER JOIN MS_ORQUESTRADOR B ON B.HANDLE = A.ORQUESTRADOR ");
        command.AddText(" WHERE A.PROCESSOSERVIDOR = @PROCESSOSERVIDOR");
        command.AddText("   AND A.STATUS = @STATUS ");
        command.AddText("   AND B.NOMESERVICO = @NOMESERVICO ");
        
        command.AddParam("NOMESERVICO", DbType.String, serviceName);
        command.AddParam("PROCESSOSERVIDOR", DbType.Int32, processHandle);
        command.AddParam("STATUS", DbType.Int32, Status.Running);
        
        using (var reader = command.Open())
        {
          try
          {
            // No rows yields an empty array, never null, so callers can enumerate it and call Any
            // without a check.
            if (!reader.HasRows)
            {
              return new Audit[0];
            }

            // These ordinals follow the order of the SELECT list above, so reordering or adding
            // columns there means updating them here.
            const int indexDataLogin = 0;
            const int indexDataLogout = 1;
            const int indexHandle = 2;
            const int indexPid = 3;
            const int indexQuantidadeDia = 4;
            const int indexStatus = 5;
            const int indexStatusData = 6;
            const int indexTotalHora = 7;
            const int indexUltimaAtualizacao = 8;
            
            var result = new List<Audit>();
            while (reader.Read())
            {
              // Arguments follow the Audit constructor's order, not the column order. Each NULL
              // column becomes an empty nullable, and a NULL HANDLE makes the constructor throw,
              // which aborts the whole read.
              result.Add(new Audit(
                         reader.IsDBNull(indexHandle) ? new int?() : reader.GetInt32(indexHandle),
                         reader.IsDBNull(indexQuantidadeDia) ? new int?() : reader.GetInt32(indexQuantidadeDia),
                         reader.IsDBNull(indexTotalHora) ? new decimal?() : reader.GetDecimal(indexTotalHora),
                         reader.IsDBNull(indexUltimaAtualizacao) ? new DateTime?() : reader.GetDateTime(indexUltimaAtualizacao),
                         reader.IsDBNull(indexDataLogin) ? new DateTime?() : reader.GetDateTime(indexDataLogin),
                         reader.IsDBNull(indexDataLogout) ? new DateTime?() : reader.GetDateTime(indexDataLogout),
                         reader.IsDBNull(indexPid) ? new int?() : reader.GetInt32(indexPid),
                         reader.IsDBNull(indexStatus) ? new int?() : reader.GetInt32(indexStatus) ,
                         reader.IsDBNull(indexStatusData) ? new DateTime?() : reader.GetDateTime(indexStatusData)));
            }

            return result.ToArray();
          }
          finally
          {
            // Closes the reader on every path, including an exception while building rows.
            reader.Close();
          }
        }
      }
    }

    /// <summary>
    /// Writes only the logout date, day count, status, status date and total hours, so LastUpdate
    /// and Pid stay as stored. The row is matched by HANDLE alone.
    /// </summary>
    public void Update(Audit audit)
    {
      using (var command = new Command(_connection))
      {
        command.AddText("UPDATE MS_LOGINAUDITORIA ");
        command.AddText("   SET DATALOGOUT = @DATALOGOUT, ");
        command.AddText("       QUANTIDADEDIA = @QUANTIDADEDIA, ");
        command.AddText("       STATUS = @STATUS, ");
        command.AddText("       STATUSDATA = @STATUSDATA, ");
        command.AddText("       TOTALHORA = @TOTALHORA ");
        command.AddText(" WHERE HANDLE = @HANDLE ");
        
        command.AddParam("DATALOGOUT", DbType.DateTime, audit.LogoutDate);
        command.AddParam("HANDLE", DbType.Int32, audit.Handle);
        command.AddParam("QUANTIDADEDIA", DbType.Int32, audit.Days);
        command.AddParam("STATUS", DbType.Int32, audit.Status);
        command.AddParam("STATUSDATA", DbType.DateTime, audit.StatusDate);
        command.AddParam("TOTALHORA", DbType.Decimal, audit.Hours);
        
        command.Exec();
      }
    }
  }
}
