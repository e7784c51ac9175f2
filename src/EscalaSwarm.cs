using System.Data.Common;
using System.Security.Principal;

namespace Dorbera.Tecnologia.EscalaSwarm
{
    /// <summary>
    /// Status of job and HandleOperations of Swarm Engine
    /// </summary>
    public enum EventId
    {
        /// <summary>
        /// Values run consecutively from 10000 to 10008.
        /// </summary>
        OnCustomCommand = 10000,
        OnStart = 10001,
        OnStop = 10002,
        OnTimer = 10003,
        FinishedAudits = 10004,
        KillOnlyExpired = 10005,
        KillProcesses = 10006,
        StartProcesses = 10007,
        UpdateDlls = 10008
    }

    /// <summary>
    /// DataBaseType Swarm Engine
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// Numbers follow no version order (Oracle11g is 3, between MSSQL2008 and MSSQL2012), so
        /// compare by name, not by size.
        /// </summary>
        MSSQL2000 = 0,
        MSSQL2005 = 1,
        MSSQL2008 = 2,
        Oracle11g = 3,
        MSSQL2012 = 4,
        MSSQL2014 = 5,
        Oracle12c = 6,
        Oracle12cRelease1 = 7
    }

    /// <summary>
    /// Oracle ConnectionType Swarm Engine
    /// </summary>
    public enum OracleConnectionType
    {
        /// <summary>
        /// Numbering starts at zero, so a default value means SID.
        /// </summary>
        SID = 0,
        TNS = 1,
        ServiceName = 2
    }

    /// <summary>
    /// Status of Audit or Job
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Actived
        /// </summary>
        Actived = 1 * 2 * 2,
        /// <summary>
        /// Running
        /// </summary>
        Running = 2 * 3 * 7,
        /// <summary>
        /// Finished
        /// </summary>
        Finished = 5 * 17
    }

    /// <summary>
    /// Connection type Swarm Engine
    /// </summary>
    public enum ConnectionType
    {
        ADO = 0,
        DBExpress = 1
    }

}
