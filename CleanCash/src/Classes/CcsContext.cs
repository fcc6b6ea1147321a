using System;

namespace CleanCash.Classes
{
  /// <summary>
  /// Global context containing all the global services working together in the ccs
  /// </summary>
  public class CcsContext
  {
    public IConfigurationFilesManager ConfigurationFilesManager { get; protected set; }

    public IHttp HttpServer { get; private set; }

    public IPortManager PortManager { get; private set; }

    public IRoutingTable RoutingTable { get; set; }

    public ISecurityManager SecurityManager { get; set; }

    public IStatisticsManager StatisticsManager { get; set; }

    /// <summary>
    /// Use this variable when syncing the unit managers 'switching' of ports/units (hot swap)
    /// </summary>
    public int ConfigWatchersSuspended;

    public IUnitManager UnitManager { get; private set; }

    /// <summary>
    /// CCS context
    /// </summary>
    /// <param name="http">http listener</param>
    /// <param name="portManager">port manager</param>
    /// <param name="unitManager">unit manager</param>
    /// <param name="routingTable">routing table</param>
    /// <param name="securityManager">security manager</param>
    /// <param name="statisticsManager">statistics manager</param>
    /// <param name="configurationFilesManager">config file manager</param>
    public CcsContext(IHttp http, IPortManager portManager, IUnitManager unitManager, IRoutingTable routingTable,
                      ISecurityManager securityManager, IStatisticsManager statisticsManager, IConfigurationFilesManager configurationFilesManager)
    {
      ConfigurationFilesManager = configurationFilesManager;
      HttpServer = http;
      PortManager = portManager;
      RoutingTable = routingTable;
      SecurityManager = securityManager;
      StatisticsManager = statisticsManager;
      UnitManager = unitManager;
    }

    public static CcsContext Current
    {
      get;
      private set;
    }

    /// <summary>
    /// May be set only once until ClearCurrent is called; a second call throws
    /// InvalidOperationException.
    /// </summary>
    public static void SetCurrent(CcsContext ctx)
    {
      lock (typeof(CcsContext))
      {
        if (Current != null)
          throw new InvalidOperationException("CCSContext.Current already set");
        Current = ctx;
      }
    }

    public static void ClearCurrent()
    {
      // Not locked, unlike SetCurrent.
      Current = null;
    }
  }
}
