/*
 * Loads the processes set up for one service name. The query keeps only active process rows whose
 * orchestrator is active and has that service name. Get builds a parameterized SQL query on a
 * Command over the shared connection, reads each row and maps its columns into a Process. Because
 * the schedule table is left-joined, a process with no schedule gets a null schedule, and one with
 * several schedule rows yields one Process per row.
 */
using System.Data;
using System.Collections.Generic;
using Dorbera.Tecnologia.EscalaSwarm;

namespace Dorbera.Tecnologia.EscalaSwarm.Infrastructure
{
    class ProcessRepository
    {
        /// <summary>
        /// Supplied by the caller and reused by every Command that Get creates.
        /// </summary>
        private readonly Connection _connection;

        public ProcessRepository(Connection connection)
        {
            _connection = connection;
        }

        public IEnumerable<Process> Get(string serviceName)
        {
            using (var command = new Command(_connection))
            {
                command.AddText("SELECT A.QUANTIDADEINSTANCIA QUANTIDADEINSTANCIA, ");
                command.AddText("       A.TEMPORECICLAGEM TEMPORECICLAGEM, ");
                command.AddText("       C.HANDLE HANDLE, ");
                command.AddText("       C.NOMEINTERNO NOMEINTERNO, ");
                command.AddText("       D.AGENDAMENTO AGENDAMENTO ");
                command.AddText("  FROM MS_ORQUESTRADORPROCESSO A ");
                command.AddText(" INNER JOIN MS_ORQUESTRADOR B ON B.HANDLE = A.ORQUESTRADOR ");
                command.AddText(" INNER JOIN MS_TIPOPROCESSOSERVIDOR C ON C.HANDLE = A.PROCESSO ");
                // LEFT JOIN keeps processes without a schedule row, so AGENDAMENTO comes back NULL
                // for them.
                command.AddText("  LEFT JOIN MS_ORQUESTRADORAGENDAMENTO D ON D.ORQUESTRADORPROCESSO = A.HANDLE ");
                command.AddText(" WHERE A.STATUS = @STATUSPROCESSO ");
                command.AddText("   AND B.NOMESERVICO = @NOMESERVICO ");
                command.AddText("   AND B.STATUS = @STATUSORQUESTRADOR ");
                // Both status filters are bound to the same Status.Actived value, sent as Int32.
                command.AddParam("STATUSORQUESTRADOR", DbType.Int32, Status.Actived);
                command.AddParam("STATUSPROCESSO", DbType.Int32, Status.Actived);
                command.AddParam("NOMESERVICO", DbType.String, serviceName);

                using (var reader = command.Open())
                {
                    try
                    {
                        // No matching rows gives an empty array rather than null.
                        if (!reader.HasRows)
                        {
                            return new Process[] { };
                        }

                        var result = new List<Process>();

                        while (reader.Read())
                        {
                            // Ordinals 0 to 4 follow the SELECT list order, so reordering the
                            // columns means changing these indexes. NULL integers become null, and
                            // a NULL name becomes an empty string.
                            int? quantidadeInstancia = reader.IsDBNull(0) ? default(int?) : reader.GetInt32(0);
                            int? tempoReciclagem = reader.IsDBNull(1) ? default(int?) : reader.GetInt32(1);
                            int? handleProcesso = reader.IsDBNull(2) ? default(int?) : reader.GetInt32(2);
                            string nomeProcesso = reader.IsDBNull(3) ? "" : reader.GetString(3);
                            int? agendamento = reader.IsDBNull(4) ? default(int?) : reader.GetInt32(4);

                            // The service name comes from the argument, not from the row.
                            result.Add(new Process(serviceName, nomeProcesso, handleProcesso, quantidadeInstancia, tempoReciclagem, agendamento));
                        }

                        return result.ToArray();
                    }
                    finally
                    {
                        // The finally block closes the reader even when a read or conversion
                        // throws partway through.
                        reader.Close();
                    }
                }
            }
        }
    }
}
