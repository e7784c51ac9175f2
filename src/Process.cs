/*
 * Describes one configured background process and precomputes its command line. Service uses that
 * command line both to launch the process's instances and to find the ones already running.
 */
using System.Text;

namespace Dorbera.Tecnologia.EscalaSwarm
{
  internal class Process
  {
    public string CommandLine
    {
      get { return _commandLine; }
    }

    private string _commandLine;

    public int Handle
    {
      get { return _handle; }
    }

    private int _handle;

    public string Name
    {
      get { return _name; }
    }

    private string _name;

    public int NumberOfInstances
    {
      get { return _numberOfInstances; }
    }

    private int _numberOfInstances;

    public Process(string serviceName, string processName, int? handle,
                   int? numberOfInstances, int? recyclingTime, int? scheduling)
    {
      _handle = handle ?? 0;
      _name = processName;
      // A null instance count means one instance.
      _numberOfInstances = numberOfInstances ?? 1;

      StringBuilder sb = new StringBuilder();
      // Example: process "P", service "S", a null recycling time and scheduling 5 give "
      // /PROCESSO:P /ORQUESTRADOR:S /PARAM:EXPIRAEM|10;AGENDAMENTO|5". A null scheduling omits the
      // last part.
      sb.Append(string.Format(" /PROCESSO:{0} /ORQUESTRADOR:{1} /PARAM:EXPIRAEM|{2}",
                              processName,
                              serviceName,
                              recyclingTime ?? 10));

      if (scheduling != null)
      {
        sb.Append(string.Format(";AGENDAMENTO|{0}",
                                scheduling));
      }

      _commandLine = sb.ToString();
    }
  }
}
