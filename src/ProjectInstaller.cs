/*
 * Installer run by the .NET install utility that registers one named instance of the service under
 * LocalSystem. Before install it requires the SERVIDOR, SISTEMA and NOMESERVICO parameters and
 * names the service after NOMESERVICO. It then appends the server, system, name and an optional
 * /SEMESCALAEXE flag to the registered executable path, which is how Service's constructor
 * receives them as arguments.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Dorbera.Tecnologia.EscalaSwarm
{
  [RunInstaller(true)]
  public class ProjectInstaller : Installer
  {
    private IContainer components;
    private ServiceProcessInstaller serviceProcessInstaller1;
    private ServiceInstaller serviceInstaller1;

    public ProjectInstaller()
    {
      InitializeComponent();
    }

    protected override void OnBeforeInstall(IDictionary savedState)
    {
      var server = Context.Parameters["SERVIDOR"]?.Trim();
      var system = Context.Parameters["SISTEMA"]?.Trim();
      var serviceName = Context.Parameters["NOMESERVICO"]?.Trim();
      var withoutEscalaExe = Context.Parameters["SEMESCALAEXE"];
      
      if (string.IsNullOrEmpty(server))
      {
        throw new Exception("Servidor não informado");
      }

      if (string.IsNullOrEmpty(system))
      {
        throw new Exception("Sistema não informado");
      }

      if (string.IsNullOrEmpty(serviceName))
      {
        throw new Exception("Nome do serviço não informado");
      }

      serviceInstaller1.ServiceName = serviceName;
      
      // Only the exact value "S" enables the flag. Any other value, or none, adds nothing.
      withoutEscalaExe = withoutEscalaExe == "S" ? "/SEMESCALAEXE" : "";
      
      // Example: NOMESERVICO "X" gives the display name "Escala Swarm (X)".
      serviceInstaller1.DisplayName = $"{serviceInstaller1.DisplayName} ({serviceInstaller1.ServiceName})";

      Context.Parameters["assemblypath"] = 
        $"\"{Context.Parameters["assemblypath"]}\" {server} {system} {serviceName} {withoutEscalaExe}";

      base.OnBeforeInstall(savedState);
    }

    protected override void OnBeforeUninstall(IDictionary savedState)
    {
      var serviceName = Context.Parameters["NOMESERVICO"]?.Trim();

      // Without NOMESERVICO, uninstall targets the default service name set in
      // InitializeComponent.
      if (!string.IsNullOrEmpty(serviceName))
      {
        serviceInstaller1.ServiceName = serviceName;  
      }

      base.OnBeforeUninstall(savedState);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      serviceProcessInstaller1 = new ServiceProcessInstaller();
      serviceInstaller1 = new ServiceInstaller();

      serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
      serviceProcessInstaller1.Password = null;
      serviceProcessInstaller1.Username = null;

      serviceInstaller1.Description = "Orquestrador responsável pela gestão de processos em segundo plano. Deve estar integrado a um sistema Dorbera.";
      serviceInstaller1.DisplayName = "Escala Swarm";
      serviceInstaller1.ServiceName = "ESCALASWARM";

      Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
    }
  }
}
