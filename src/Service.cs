/*
 * Keeps each configured background process running in its configured number of instances and keeps
 * its login audits in step. OnStart loads the connection settings and the process list once. A
 * one-shot timer then runs a first pass after five seconds and is re-armed for two minutes after
 * each pass, which kills stale instances, finishes expired audits, refreshes the DLLs at most
 * every ten minutes and starts missing instances. OnStop kills all instances and finishes every
 * running audit, and a custom command starts one extra instance. The server time and audit
 * repository fields are set only for the length of one locked pass or stop.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Timers;

namespace Dorbera.Tecnologia.EscalaSwarm
{
  public class Service : ServiceBase
  {
    private Infrastructure.Context _context;
    private Infrastructure.AuditRepository _auditRepository;

    private Infrastructure.ProcessRepository _processRepository;
    private Infrastructure.Service.EscalaProcessSystemService _escalaProcessSystemService;
    private Infrastructure.Service.EscalaService _escalaService;
    
    /// <summary>
    /// The server time after which UpdateDll may next run. MaxValue disables it, and MinValue makes
    /// the first pass run it.
    /// </summary>
    private DateTime _nextDllUpdate;
    private Domain.ServerNow _serverNow;
    /// <summary>
    /// Loaded once in OnStart, so later changes to the configured processes are seen only after a
    /// restart.
    /// </summary>
    private IEnumerable<Process> _processes;
    private string _systemName;
    private string _systemServerName;
    
    private Timer _timer;
    private readonly object _passLock = new object();

    private System.ComponentModel.IContainer components;

    public Service(string[] args)
    {
      // ProjectInstaller sets the argument order: server, system, service name, then the optional
      // /SEMESCALAEXE flag.
      if (args.Length < 3)
      {
        throw new Exception("Parâmetros inválidos.\n\nDevem ser passados pelo menos três parâmetros (Servidor + Sistema + Nome interno do web service)");
      }

      InitializeComponent();

      _nextDllUpdate = args.Any(x => x.Contains("/SEMESCALAEXE")) ? DateTime.MaxValue : DateTime.MinValue;
      _systemName = args[1];
      _systemServerName = args[0];
      // Replaces the placeholder name from InitializeComponent. The service name also filters
      // audits and labels each connection.
      ServiceName = args[2];
      
      ((System.ComponentModel.ISupportInitialize)EventLog).BeginInit();
      
      if (!EventLog.SourceExists(EventLog.Source))
      {
        EventLog.CreateEventSource(EventLog.Source, EventLog.Log);
      }

      ((System.ComponentModel.ISupportInitialize)EventLog).EndInit();
    }

    protected override void OnCustomCommand(int command)
    {
      try
      {
        EventLog.WriteEntry("Iniciando processo", EventLogEntryType.Information, (int)EventId.OnCustomCommand);
        _timer.Enabled = false;
        // Windows custom commands are numbered 128 to 255, so command 128 starts one instance of
        // the process with handle 1, 129 one with handle 2, and so on.
        StartProcess(command - 127);
      }
      finally
      {
        // Re-arms the timer whatever happens, keeping the interval the last pass left.
        _timer.Enabled = true;
      }
    }

    protected override void OnStart(string[] args)
    {
      EventLog.WriteEntry("Iniciando o serviço", EventLogEntryType.Information, (int)EventId.OnStart);

      _escalaProcessSystemService = new Infrastructure.Service.EscalaProcessSystemService(_systemServerName, _systemName);
      _escalaService = new Infrastructure.Service.EscalaService(_systemServerName, _systemName);
      
      try
      {
        _context = GetContext();

        using (var connection = _context.CreateConnection(ServiceName))
        {
          _processRepository = new Infrastructure.ProcessRepository(connection);
          _processes = _processRepository.Get(ServiceName);
        }
      }
      finally
      {
        _processRepository = null;
      }

      // The first pass fires after five seconds. With AutoReset false each elapse fires once, and
      // the pass itself re-enables the timer.
      _timer = new Timer(5000);
      _timer.Elapsed += OnTimer;
      _timer.Enabled = true;
      _timer.AutoReset = false;
    }

    protected override void OnStop()
    {
      EventLog.WriteEntry("Parando o serviço", EventLogEntryType.Information, (int)EventId.OnStop);
      // Waits for a pass that is still running, so the two do not share the fields below and the
      // pass does not re-arm the timer after the stop.
      lock (_passLock)
      {
        // Never re-enabled here, so no pass runs after the stop.
        _timer.Enabled = false;

        try
        {
          _serverNow = GetServerNow();

          using (var connection = _context.CreateConnection(ServiceName))
          {
            _auditRepository = new Infrastructure.AuditRepository(connection);

            KillAll();
          }
        }
        finally
        {
          _auditRepository = null;
          _serverNow = null;
        }
      }
    }

    private void OnTimer(object sender, ElapsedEventArgs e)
    {
      EventLog.WriteEntry("Analisando os processos", EventLogEntryType.Information, (int)EventId.OnTimer);
      lock (_passLock)
      {
        _timer.Enabled = false;

        try
        {
          _serverNow = GetServerNow();

          using (var connection = _context.CreateConnection(ServiceName))
          {
            _auditRepository = new Infrastructure.AuditRepository(connection);

            KillExpired();
            UpdateDll();
            StartProcess();
          }
        }
        finally
        {
          _auditRepository = null;
          _serverNow = null;

          // After the first pass the timer fires every two minutes, counted from the end of each
          // pass.
          _timer.Interval = 120000;
          _timer.Enabled = true;

          EventLog.WriteEntry("Análise dos processos finalizada", EventLogEntryType.Information, (int)EventId.OnTimer);
        }
      }
    }

    private Infrastructure.Context GetContext()
    {
      string path =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dorbera.Tecnologia.EscalaSwarm.ini");

      try
      {
        // The external tool writes the base64-encoded UTF-8 JSON settings into the ini file read
        // below. If the file is missing, the call produced nothing.
        _escalaService.Execute(_systemServerName + " " + _systemName + " /GENERATECONNECTION");
        
        if (!File.Exists(path))
        {
          throw new Exception("Parâmetros de conexão ao sistema não encontrados.");
        }
        
        return JsonConvert.DeserializeObject<Infrastructure.Context>(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(path))));
      }
      finally
      {
        // Overwrites the file with the text null on every path, whether reading succeeded or
        // threw, so GetServerNow later starts from the same placeholder.
        File.WriteAllText(path,  "null");
      }
    }

    private Domain.ServerNow GetServerNow()
    {
      string path =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dorbera.Tecnologia.EscalaSwarm.ini");
      
      try
      {
        _escalaService.Execute(_systemServerName + " " + _systemName + " /GETSERVERNOW");
        
        try
        {
          // Any failure to read, decode or parse the file falls back to a ServerNow built from an
          // empty string instead of aborting the pass. A failing Execute still throws.
          return JsonConvert.DeserializeObject<Domain.ServerNow>(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(path))));
        }
        catch
        {
          return new Domain.ServerNow("");
        }
      }
      finally
      {
        File.WriteAllText(path, "null");
      }
    }

    private void KillAll()
    {
      foreach (var process in _processes)
      {
        var audits = _auditRepository.GetRunning(process.Handle, ServiceName);
        
        // Instances are looked up by the process's command line, not by the audit Pid. A failed
        // kill is logged and the loop moves on to the next pid.
        foreach (var pid in _escalaProcessSystemService.GetRunningPid(process.CommandLine))
        {
          try
          {
            _escalaProcessSystemService.KillPid(pid);
          }
          catch (Exception ex)
          {
            EventLog.WriteEntry($"Erro ao parar o processo {process.Name} do pid {pid}.\n\nErro: {ex.Message}", EventLogEntryType.Error, (int)EventId.KillProcesses);
          }
        }

        foreach (var audit in audits)
        {
          try
          {
            audit.SetFinishedStatus(_serverNow);
            _auditRepository.Update(audit);
          }
          catch(Exception ex)
          {
            EventLog.WriteEntry($"Erro ao finalizar a auditoria do processo {process.Name} do handle {audit.Handle}.\n\nErro: {ex.Message}", EventLogEntryType.Error, (int)EventId.KillProcesses);
          }
        }
      }
    }

    private void KillExpired()
    {
      foreach (var process in _processes)
      {
        var audits = _auditRepository.GetRunning(process.Handle, ServiceName);

        foreach (var pid in _escalaProcessSystemService.GetRunningPid(process.CommandLine))
        {
          try
          {
            // A pid is kept only if some running audit has the same Pid and a LastUpdate less than
            // ten minutes old. Example: at 12:00 an update at 11:55 keeps it (12:05 > 12:00) and
            // one at 11:49 does not. A null LastUpdate never counts as fresh.
            if (!audits.Any(audit => audit.Pid == pid && audit.LastUpdate?.AddMinutes(10) > _serverNow.Date))
            {
              _escalaProcessSystemService.KillPid(pid);
            }
          }
          catch (Exception ex)
          {
            EventLog.WriteEntry($"Erro ao parar o processo {process.Name} do pid {pid} expirado.\n\nErro: {ex.Message}", EventLogEntryType.Error, (int)EventId.KillOnlyExpired);
          }
        }
        
        foreach (var audit in audits)
        {
          try
          {
            // Finishes audits whose LastUpdate is ten minutes old or more. A null LastUpdate makes
            // the lifted comparison false, so that audit stays running.
            if (audit.LastUpdate?.AddMinutes(10) <= _serverNow.Date)
            {
              audit.SetFinishedStatus(_serverNow);
              _auditRepository.Update(audit);
            }
          }
          catch(Exception ex)
          {
            EventLog.WriteEntry($"Erro ao finalizar a auditoria do processo {process.Name} do handle {audit.Handle} expirado.\n\nErro: {ex.Message}", EventLogEntryType.Error, (int)EventId.KillOnlyExpired);
          }
        }
      }
    }

    private void StartProcess(int handle = 0)
    {
      foreach (var process in _processes)
      {
        int numberOfInstancesToStart = 0;

        // Handle 0 is the timer pass, which tops up each process to its configured count. Example:
        // 3 configured with 1 running starts 2. If more are running than configured, the
        // difference is negative and none start.
        if (handle == 0)
        {
          numberOfInstancesToStart =
            process.NumberOfInstances - _escalaProcessSystemService.GetRunningPid(process.CommandLine).Count();
        }
        else if (handle == process.Handle)
        {
          // A custom command starts exactly one instance of the matching process, however many
          // already run. Every other process gets 0.
          numberOfInstancesToStart = 1;
        }

        for (int i = 1; i <= numberOfInstancesToStart; i++)
        {
          _escalaProcessSystemService.Start(process.CommandLine);
        }
      }
    }

    private void UpdateDll()
    {
      // Example: with the last update at 12:00, the next runs on the first pass after 12:10. The
      // MaxValue set by /SEMESCALAEXE never gets past this check.
      if (_nextDllUpdate >= _serverNow.Date)
      {
        return;
      }
      
      if (_escalaService.Execute("/DIRINSTALL:" + AppDomain.CurrentDomain.BaseDirectory + " /NOSPLASH /NOEXEC"))
      {
        EventLog.WriteEntry("Dlls atuazadas com sucesso.", EventLogEntryType.Information, (int)EventId.UpdateDlls);
      }
      else
      {
        EventLog.WriteEntry("Não foi possível atualizar as dlls.", EventLogEntryType.Warning, (int)EventId.UpdateDlls);
      }

      // Scheduled from server time whether the update succeeded or not, so a failed update is
      // retried on the first pass more than ten minutes later, not on every pass.
      _nextDllUpdate = _serverNow.Date.AddMinutes(10);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// Sets a placeholder name that the constructor replaces with args[2].
    /// </summary>
    private void InitializeComponent()
    {
      ServiceName = "Service";
    }
  }
}
