/*
 * Checks the installer's handling of its parameters, the Service argument count, how an audit is
 * finished, the worker command line and the server-time parser. Protected installer methods are
 * reached by reflection.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace Dorbera.Tecnologia.EscalaSwarm.Tests
{
  public class RulesTests
  {
    /// <summary>
    /// Does the installer host's part, with the parameters as installutil hands them in (Mono's
    /// InstallContext keeps the "/" in the key and lowers the value, so they are set one by one).
    /// </summary>
    private static ProjectInstaller Installer(params string[] parameters)
    {
      var context = new InstallContext();
      foreach (var parameter in parameters)
      {
        // Each parameter is split at '='. Only the text between the first and second '=' is kept,
        // and a parameter without '=' throws IndexOutOfRangeException.
        context.Parameters[parameter.Split('=')[0]] = parameter.Split('=')[1];
      }

      return new ProjectInstaller { Context = context };
    }

    private static void Call(Installer installer, string method)
    {
      try
      {
        typeof(Installer).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { new Hashtable() });
      }
      catch (TargetInvocationException ex)
      {
        // Unwraps the reflection wrapper, so Assert.Throws<Exception>, which matches the exact
        // type, sees the installer's own exception.
        throw ex.InnerException;
      }
    }

    [Fact]
    public void InstallNamesTheInstanceAndWritesItsCommandLine()
    {
      var installer = Installer("SERVIDOR=SRV01", "SISTEMA=ESCALA", "NOMESERVICO=SWARM2", "SEMESCALAEXE=S", "assemblypath=/opt/swarm/Dorbera.Tecnologia.EscalaSwarm.exe");
      Call(installer, "OnBeforeInstall");

      // Index 1 among the ProjectInstaller's installers is the ServiceInstaller.
      var serviceInstaller = (ServiceInstaller)installer.Installers[1];
      Assert.Equal("SWARM2", serviceInstaller.ServiceName);
      Assert.Equal("Escala Swarm (SWARM2)", serviceInstaller.DisplayName);
      // The command line becomes the quoted assembly path, then server, system and service name,
      // with SEMESCALAEXE=S turned into the /SEMESCALAEXE flag.
      Assert.Equal("\"/opt/swarm/Dorbera.Tecnologia.EscalaSwarm.exe\" SRV01 ESCALA SWARM2 /SEMESCALAEXE", installer.Context.Parameters["assemblypath"]);

      // A server given as a single space counts as not given.
      var error = Assert.Throws<Exception>(() => Call(Installer("SERVIDOR= ", "SISTEMA=ESCALA", "NOMESERVICO=SWARM2"), "OnBeforeInstall"));
      Assert.Equal("Servidor não informado", error.Message);

      var uninstaller = Installer("NOMESERVICO=SWARM3");
      // Uninstall needs only NOMESERVICO.
      Call(uninstaller, "OnBeforeUninstall");
      Assert.Equal("SWARM3", ((ServiceInstaller)uninstaller.Installers[1]).ServiceName);
    }

    [Fact]
    public void ServiceNeedsThreeArguments()
    {
      Assert.Throws<Exception>(() => new Service(new[] { "SRV01", "ESCALA" }));
    }

    [Fact]
    public void FinishedAuditTakesServerTimeAndSpanFromLogin()
    {
      var serverNow = new Domain.ServerNow("13-12-2026 11:00:00");
      var audit = new Audit(7, null, null, null, new DateTime(2026, 12, 12, 8, 30, 0), null, 123, 42, null);
      // Login at 08:30 and server time 11:00 the next day make 26.5 hours, reported as 1 day and
      // 2.5 hours.
      audit.SetFinishedStatus(serverNow);

      Assert.Equal(85, audit.Status);
      Assert.Equal(serverNow.Date, audit.LogoutDate);
      Assert.Equal(serverNow.Date, audit.StatusDate);
      Assert.Equal(1, audit.Days);
      Assert.Equal(2.5m, audit.Hours);

      var withoutLogin = new Audit(8, 3, 4.5m, null, null, null, 0, 42, null);
      // With no login date, days and hours both come out 0.
      withoutLogin.SetFinishedStatus(serverNow);
      Assert.Equal(0, withoutLogin.Days);
      Assert.Equal(0m, withoutLogin.Hours);
      Assert.Throws<Exception>(() => new Audit(null, null, null, null, null, null, null, null, null));
    }

    [Fact]
    public void WorkerCommandLine()
    {
      Assert.Equal(" /PROCESSO:PROC /ORQUESTRADOR:SWARM /PARAM:EXPIRAEM|10", new Process("SWARM", "PROC", 1, null, null, null).CommandLine);
      Assert.Equal(" /PROCESSO:PROC /ORQUESTRADOR:SWARM /PARAM:EXPIRAEM|5;AGENDAMENTO|7", new Process("SWARM", "PROC", 1, 2, 5, 7).CommandLine);
      Assert.Equal(1, new Process("SWARM", "PROC", null, null, null, null).NumberOfInstances);
    }

    [Fact]
    public void ServerNowReadsItsFormatAndFallsBackToLocalTime()
    {
      Assert.Equal(new DateTime(2026, 12, 13, 8, 5, 9), new Domain.ServerNow("13-12-2026 08:05:09").Date);

      var before = DateTime.Now;
      var fallback = new Domain.ServerNow("2026-12-13 08:05:09").Date;
      // A string not in dd-MM-yyyy HH:mm:ss form gives the local time at construction, so the
      // result must fall between the two readings.
      Assert.InRange(fallback, before, DateTime.Now);
    }
  }
}
