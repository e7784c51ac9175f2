/*
 * Holds one login-audit record of a launched process instance and can close it out. Values arrive
 * from the repository as nullable columns, and SetFinishedStatus stamps the logout and status
 * times from the server clock and recomputes the elapsed days and hours, which the repository then
 * writes back.
 */
using System;

namespace Dorbera.Tecnologia.EscalaSwarm
{
  internal class Audit
  {
    public int Days
    {
      get { return _days; }
    }

    private int _days;

    public int Handle
    {
      get { return _handle; }
    }

    private int _handle;

    public decimal Hours
    {
      get { return _hours; }
    }

    private decimal _hours;

    public DateTime? LastUpdate
    {
      get { return _lastUpdate; }
    }

    private DateTime? _lastUpdate;

    private DateTime? _loginDate;

    public DateTime? LogoutDate
    {
      get { return _logoutDate; }
    }

    private DateTime? _logoutDate;

    public int Pid
    {
      get { return _pid; }
    }

    private int _pid;

    public int Status
    {
      get { return _status; }
    }

    private int _status;

    public DateTime? StatusDate
    {
      get { return _statusDate; }
    }

    private DateTime? _statusDate;

    public Audit(int? handle, int? days, decimal? hours, DateTime? lastUpdate,
                 DateTime? loginDate, DateTime? logoutDate, int? pid, int? status, DateTime? statusDate)
    {
      // Null numeric columns become 0. Only the handle is required, because Update finds the row
      // by it.
      _days = days ?? 0;
      _handle = handle ?? throw new System.Exception("O handle da auditoria não pode ser nulo.");
      _hours = hours ?? 0;
      _lastUpdate = lastUpdate;
      _loginDate = loginDate;
      _logoutDate = logoutDate;
      _pid = pid ?? 0;
      _status = status ?? 0;
      _statusDate = statusDate;
    }

    public void SetFinishedStatus(Domain.ServerNow serverNow)
    {
      _logoutDate = serverNow.Date;
      _status = (int)EscalaSwarm.Status.Finished;
      _statusDate = serverNow.Date;

      // Example: login 08:00 and logout 10:30 the next day give 1.02:30, so Days is 1 and Hours is
      // 2 + 30/60 = 2.5. Seconds are dropped, and a null login or logout leaves both at 0.
      var span = _logoutDate - _loginDate;
      _days = span?.Days ?? 0;
      _hours = span?.Hours ?? 0;
      _hours += (span?.Minutes ?? 0) / 60m;
    }
  }
}
