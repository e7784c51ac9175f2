using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Dorbera.Tecnologia.EscalaSwarm.Infrastructure;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorbera.Tecnologia.EscalaSwarm.Tests
{
  /// <summary>
  /// Starts the SQL Server stand-in, on the port that the companion program stand-in's settings name,
  /// with a new SQLite file and src/Schema.sql.
  /// </summary>
  public sealed class SqlServerStandIn : IDisposable
  {
    private readonly System.Diagnostics.Process _process;
    internal readonly Context Context;

    public SqlServerStandIn()
    {
      var settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Escala.json"));
      Context = JsonConvert.DeserializeObject<Context>(settings);
      var root = AppDomain.CurrentDomain.BaseDirectory;
      while (!File.Exists(Path.Combine(root, "src", "Schema.sql")))
      {
        root = Path.GetDirectoryName(root.TrimEnd('/'));
      }

      var database = Path.Combine(Path.GetTempPath(), "escalaswarm-tests-" + Guid.NewGuid() + ".db");
      // serverName is read as host,port; for example "localhost,14330" gives the port "14330".
      var port = JsonConvert.DeserializeAnonymousType(settings, new { serverName = "" }).serverName.Split(',')[1];
      _process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet",
        $"\"{root}/stubs/SqlServer/bin/SqlServer.dll\" {port} \"{database}\" \"{root}/src/Schema.sql\"") { UseShellExecute = false });
      // Failures are swallowed for i from 0 to 59, with 500 ms between tries. After about 30
      // seconds the 61st failure propagates and the fixture fails.
      for (int i = 0; ; i++)
      {
        try
        {
          Context.CreateConnection("teste").Dispose();
          break;
        }
        catch (Exception) when (i < 60)
        {
          Thread.Sleep(500);
        }
      }
    }

    public void Dispose()
    {
      _process.Kill();
    }
  }

  /// <summary>
  /// Each job of the service, through Service as mono-service drives it, against the stand-ins. The
  /// service is named TESTE and its process handles are the process types' handles.
  /// </summary>
  public class JobTests : IClassFixture<SqlServerStandIn>, IDisposable
  {
    private const string Name = "TESTE";
    private readonly Context _context;
    private string _log;
    private readonly List<Service> _services = new List<Service>();

    public JobTests(SqlServerStandIn standIn)
    {
      _context = standIn.Context;
      UseNewEventLog();
      // xUnit builds a new instance for each test, so every test starts with these five tables
      // emptied and only the two orchestrators below.
      foreach (var table in new[] { "MS_LOGINAUDITORIA", "MS_ORQUESTRADORAGENDAMENTO", "MS_ORQUESTRADORPROCESSO", "MS_TIPOPROCESSOSERVIDOR", "MS_ORQUESTRADOR" })
      {
        Exec("DELETE FROM " + table);
      }

      // Handle 1 is this service's orchestrator (TESTE) and handle 2 is another (OUTRO). Both get
      // status 4, the same default that AddProcess gives its rows.
      Exec("INSERT INTO MS_ORQUESTRADOR (HANDLE, NOMESERVICO, STATUS) VALUES (@P0, @P1, @P2)", 1, Name, 4);
      Exec("INSERT INTO MS_ORQUESTRADOR (HANDLE, NOMESERVICO, STATUS) VALUES (@P0, @P1, @P2)", 2, "OUTRO", 4);
    }

    public void Dispose()
    {
      foreach (var service in _services)
      {
        Invoke(service, "OnStop");
      }

      _services.Clear();
      // Kills every EscalaProcessSystem process on the machine, including workers a test started
      // itself, so the next test counts workers from zero.
      foreach (var worker in System.Diagnostics.Process.GetProcessesByName("EscalaProcessSystem"))
      {
        worker.Kill();
      }
    }

    /// <summary>
    /// Mono's EventLog writes each entry as a file under this folder.
    /// </summary>
    private void UseNewEventLog()
    {
      _log = Path.Combine(Path.GetTempPath(), "escalaswarm-log-" + Guid.NewGuid());
      Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _log);
    }

    private void Exec(string sql, params object[] values)
    {
      using (var connection = _context.CreateConnection("teste"))
      using (var command = new Command(connection))
      {
        command.AddText(sql);
        for (int i = 0; i < values.Length; i++)
        {
          // Parameters are named P0, P1, … in argument order and typed DateTime, String or else
          // Int32. For example, Exec(sql, 1, "TESTE", 4) sends P0 = 1, P1 = "TESTE" and P2 = 4.
          command.AddParam("P" + i, values[i] is DateTime ? DbType.DateTime : values[i] is string ? DbType.String : DbType.Int32, values[i]);
        }

        command.Exec();
      }
    }

    private object[] Audit(int handle)
    {
      using (var connection = _context.CreateConnection("teste"))
      using (var command = new Command(connection))
      {
        // Tests read the result by index: 0 is STATUS, 1 DATALOGOUT, 2 STATUSDATA, 3 QUANTIDADEDIA
        // and 4 TOTALHORA.
        command.AddText("SELECT STATUS, DATALOGOUT, STATUSDATA, QUANTIDADEDIA, TOTALHORA FROM MS_LOGINAUDITORIA WHERE HANDLE = @HANDLE");
        command.AddParam("HANDLE", DbType.Int32, handle);
        using (var reader = command.Open())
        {
          reader.Read();
          var row = new object[reader.FieldCount];
          reader.GetValues(row);
          return row;
        }
      }
    }

    private void AddProcess(int handle, string name, int instances, int status = 4, int orchestrator = 1)
    {
      Exec("INSERT INTO MS_TIPOPROCESSOSERVIDOR (HANDLE, NOMEINTERNO) VALUES (@P0, @P1)", handle, name);
      // @P0 appears twice, so the orchestrator-process row and the process type it points to share
      // one handle.
      Exec("INSERT INTO MS_ORQUESTRADORPROCESSO (HANDLE, ORQUESTRADOR, PROCESSO, QUANTIDADEINSTANCIA, STATUS) VALUES (@P0, @P1, @P0, @P2, @P3)",
           handle, orchestrator, instances, status);
    }

    private void AddRunningAudit(int handle, int orchestrator, int pid, DateTime login, DateTime lastUpdate, int process = 1)
    {
      // @P5 takes the last argument, process, which defaults to AddProcess handle 1. Every audit
      // starts with status 42, and PID 0 matches no worker process.
      Exec("INSERT INTO MS_LOGINAUDITORIA (HANDLE, ORQUESTRADOR, PROCESSOSERVIDOR, PID, STATUS, DATALOGIN, ULTIMAATUALIZACAO) VALUES (@P0, @P1, @P5, @P2, 42, @P3, @P4)",
           handle, orchestrator, pid, login, lastUpdate, process);
    }

    private static void Invoke(Service service, string method, params object[] arguments)
    {
      // The method is looked up on ServiceBase, but invoking it dispatches virtually to Service's
      // override.
      typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
    }

    /// <summary>
    /// Creates and starts the service as mono-service does, and waits until its first pass logs the
    /// text: its start ("Analisando") or its end ("finalizada").
    /// </summary>
    private Service StartAndWaitForPass(string text = "finalizada", params string[] extraArguments)
    {
      var args = new[] { "localhost", "ESCALA", Name }.Concat(extraArguments).ToArray();
      var service = new Service(args);
      _services.Add(service);
      // args is wrapped in an object array, so reflection passes it as OnStart's single string[]
      // parameter.
      Invoke(service, "OnStart", new object[] { args });
      // Polls every 100 ms and fails once i reaches 600, about a minute.
      for (int i = 0; !Logged(EventId.OnTimer, text); i++)
      {
        Assert.True(i < 600, "A primeira análise não chegou a: " + text);
        Thread.Sleep(100);
      }

      return service;
    }

    private bool Logged(EventId eventId, string text = "")
    {
      var folder = Path.Combine(_log, "Application");
      // Each event log entry is its own .log file under Application. An entry matches when it
      // begins with the event id line and contains text anywhere.
      return Directory.Exists(folder) && Directory.GetFiles(folder, "*.log")
        .Select(File.ReadAllText).Any(entry => entry.StartsWith($"InstanceID: {(int)eventId}\n") && entry.Contains(text));
    }

    private static List<int> Workers(string processName)
    {
      // NUL separators become spaces. The leading space and the trailing " /ORQUESTRADOR:" make
      // the name match whole, so "UM" does not count a worker of "UMA".
      return System.Diagnostics.Process.GetProcessesByName("EscalaProcessSystem")
        .Where(worker => File.ReadAllText($"/proc/{worker.Id}/cmdline").Replace('\0', ' ').Contains($" /PROCESSO:{processName} /ORQUESTRADOR:"))
        .Select(worker => worker.Id).ToList();
    }

    private static System.Diagnostics.Process StartWorker(string processName, int? scheduling = null)
    {
      // Starts a worker with the command line that Process builds for this service and the given
      // schedule, framed as in the ATIVO check below.
      return System.Diagnostics.Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EscalaProcessSystem.exe"),
        "localhost ESCALA /NOSPLASH" + new Process(Name, processName, 1, 2, null, scheduling).CommandLine + " /usuario:system");
    }

    [Fact]
    public void FirstPassStartsTheConfiguredInstances()
    {
      AddProcess(1, "ATIVO", 2);
      AddProcess(2, "INATIVO", 1, status: 0);
      AddProcess(3, "ALHEIO", 1, orchestrator: 2);
      // Schedule 10's worker runs and reports. Schedule 1, whose command line is the start of
      // schedule 10's, still gets its own.
      AddProcess(4, "AGENDADO", 1);
      Exec("INSERT INTO MS_ORQUESTRADORAGENDAMENTO (ORQUESTRADORPROCESSO, AGENDAMENTO) VALUES (@P0, @P1)", 4, 1);
      Exec("INSERT INTO MS_ORQUESTRADORAGENDAMENTO (ORQUESTRADORPROCESSO, AGENDAMENTO) VALUES (@P0, @P1)", 4, 10);
      // The audit points at process row 4 with a current update time, so the pass treats schedule
      // 10's worker as alive.
      AddRunningAudit(1, 1, StartWorker("AGENDADO", 10).Id, DateTime.Now, DateTime.Now, process: 4);

      StartAndWaitForPass();

      var workers = Workers("ATIVO");
      Assert.Equal(2, workers.Count);
      Assert.All(workers, pid => Assert.Contains("localhost ESCALA /NOSPLASH /PROCESSO:ATIVO /ORQUESTRADOR:TESTE /PARAM:EXPIRAEM|10 /usuario:system", File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ')));
      Assert.Empty(Workers("INATIVO"));
      Assert.Empty(Workers("ALHEIO"));
      // Two: the worker started above, plus one for schedule 1.
      Assert.Equal(2, Workers("AGENDADO").Count);
    }

    [Fact]
    public void PassKillsExpiredWorkersAndClosesExpiredAudits()
    {
      AddProcess(1, "EXPIRA", 2);
      var reporting = StartWorker("EXPIRA");
      var silent = StartWorker("EXPIRA");
      var now = DateTime.Now;
      // Only the first worker has an audit, updated a minute ago. The second audit has PID 0 and
      // an update fifteen minutes old.
      AddRunningAudit(1, 1, reporting.Id, now.AddHours(-1), now.AddMinutes(-1));
      AddRunningAudit(2, 1, 0, now.AddDays(-1).AddHours(-2), now.AddMinutes(-15));

      StartAndWaitForPass();

      Assert.False(reporting.HasExited);
      Assert.True(silent.HasExited);
      // The silent worker is killed and one new worker replaces it, keeping the configured two
      // instances.
      Assert.Equal(2, Workers("EXPIRA").Count);
      Assert.Equal(42, Audit(1)[0]);

      var closed = Audit(2);
      // Login one day and two hours back gives QUANTIDADEDIA 1 and TOTALHORA 2, with equal logout
      // and status dates.
      Assert.Equal(85, closed[0]);
      Assert.IsType<DateTime>(closed[1]);
      Assert.Equal(closed[1], closed[2]);
      Assert.Equal(1, closed[3]);
      Assert.Equal(2m, closed[4]);
    }

    [Fact]
    public void PassRefreshesLibrariesUnlessToldNot()
    {
      StartAndWaitForPass();
      Assert.True(Logged(EventId.UpdateDlls));

      // Stops the first service and kills its workers. _services is then empty, so xUnit's own
      // Dispose call does not stop it again.
      Dispose();
      UseNewEventLog();
      StartAndWaitForPass("finalizada", "/SEMESCALAEXE");
      Assert.False(Logged(EventId.UpdateDlls));
    }

    [Fact]
    public void CustomCommandStartsOneMoreWorkerOfThatProcess()
    {
      AddProcess(1, "UM", 1);
      AddProcess(2, "DOIS", 1);
      var service = StartAndWaitForPass();

      // The test expects command 127 + 1 to pick the process with handle 1 (UM), adding a worker
      // beside the one the pass started.
      Invoke(service, "OnCustomCommand", 127 + 1);

      Assert.Equal(2, Workers("UM").Count);
      Assert.Single(Workers("DOIS"));
    }

    [Fact]
    public void StopKillsWorkersAndClosesRunningAudits()
    {
      AddProcess(1, "PARA", 2);
      var now = DateTime.Now;
      AddRunningAudit(1, 1, 0, now.AddHours(-1), now);
      AddRunningAudit(2, 2, 0, now.AddHours(-1), now);
      var service = StartAndWaitForPass();
      Assert.Equal(2, Workers("PARA").Count);

      Invoke(service, "OnStop");
      _services.Clear();

      Assert.Empty(Workers("PARA"));
      // Only the audit of this service's orchestrator is closed; orchestrator 2's audit stays at
      // 42.
      Assert.Equal(85, Audit(1)[0]);
      Assert.Equal(42, Audit(2)[0]);

      // A stop that comes while the pass is still starting workers waits for the pass to end.
      UseNewEventLog();
      service = StartAndWaitForPass("Analisando");
      Invoke(service, "OnStop");
      _services.Clear();

      Assert.Empty(Workers("PARA"));
    }
  }
}
