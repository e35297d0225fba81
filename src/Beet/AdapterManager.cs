/*
 * Keeps a live map of the machine's network connections, keyed by each connection's GUID as
 * reported by the COM NetSharingManager, and pairs it with a NativeWifi WlanClient for wireless
 * interfaces. Each read of Adapters re-enumerates the connections, adds Adapter objects for new
 * GUIDs and drops vanished ones. A change in that set, or a relevant WLAN notification from an
 * added adapter's interface, raises AdapterConfigurationChange and then calls ResetConfiguration
 * on every adapter. The manager still works if either COM object fails to start.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NETCONLib;
using NLog;
using NativeWifi;

namespace Beet
{
  public class AdapterManager
  {
    public delegate void AdapterConfigurationChangeEventHandler();
    public event AdapterConfigurationChangeEventHandler AdapterConfigurationChange;
    /// <summary>
    /// Stays null if the COM object could not be created; Refresh then does nothing and Adapters
    /// stays empty.
    /// </summary>
    public INetSharingManager NetSharingManager { get; private set; }
    private WlanClient WlanClient { get; set; }

    public List<WlanClient.WlanInterface> Interfaces
    {
      get
      {
        // Returns a copy, or an empty list when the WLAN client failed to start.
        return WlanClient != null ? new List<WlanClient.WlanInterface>(WlanClient.Interfaces) : new List<WlanClient.WlanInterface>();
      }
    }

    /// <summary>
    /// Existing entries are reused on every refresh, so an Adapter object lives as long as its GUID
    /// keeps being enumerated.
    /// </summary>
    private readonly ConcurrentDictionary<string, Adapter> adapterByGuid = new ConcurrentDictionary<string, Adapter>();

    /// <summary>
    /// Only these ACM and MSM codes count as configuration changes; OnWlanNotification ignores
    /// every other code.
    /// </summary>
    private readonly object[] relevantNotificationCodes = new object[] {
      Wlan.WlanNotificationCodeAcm.NetworkAvailable,
      Wlan.WlanNotificationCodeAcm.NetworkNotAvailable,
      Wlan.WlanNotificationCodeAcm.InterfaceArrival,
      Wlan.WlanNotificationCodeAcm.InterfaceRemoval,
      Wlan.WlanNotificationCodeMsm.AdapterRemoval,
      Wlan.WlanNotificationCodeMsm.RadioStateChange
    };

    public AdapterManager()
    {
      // The two objects are created independently, so one failing does not stop the other; a
      // failure is logged and leaves that property null.
      try
      {
        NetSharingManager = new NetSharingManager();
      }
      catch (Exception exception)
      {
        logger.ErrorException("cannot start NetSharingManager", exception);
      }
      try
      {
        WlanClient = new WlanClient();
      }
      catch (Exception exception)
      {
        logger.ErrorException("cannot start WLAN client", exception);
      }
    }

    private void OnWlanNotification( Wlan.WlanNotificationData notifyData )
    {
      try
      {
        // Exceptions are logged here and not rethrown to whoever raised the notification.
        if (!relevantNotificationCodes.Contains(notifyData.NotificationCode)) { return; }
        logger.Info("WLAN notification " + notifyData.NotificationCode);
        OnAdapterConfigurationChange();
      }
      catch (Exception exception)
      {
        logger.Error("callback failed", exception);
      }
    }

    private void OnAdapterConfigurationChange()
    {
      // Subscribers are notified before the reset, and reading Adapters runs a fresh Refresh
      // first.
      if (AdapterConfigurationChange != null) { AdapterConfigurationChange(); }
      foreach (var adapter in Adapters)
      {
        adapter.ResetConfiguration();
      }
    }

    public List<Adapter> Adapters
    {
      get
      {
        // Every read re-enumerates connections, so this property costs a COM enumeration each
        // time.
        Refresh();
        return new List<Adapter>(adapterByGuid.Values);
      }
    }

    public void Refresh()
    {
      if (NetSharingManager != null)
      {
        RefreshAdapterList(NetSharingManager.EnumEveryConnection);
      }
    }

    private void RefreshAdapterList(IEnumerable connections)
    {
      bool adapterConfigurationChanged = false;
      // For example, with stored GUIDs {A, B} and an enumeration yielding B and C: B is crossed
      // off, C is created, and A is left over and removed, so one change event fires.
      var notFoundGuids = new HashSet<string>(adapterByGuid.Keys);
      foreach (INetConnection connection in connections)
      {
        INetConnectionProps props = NetSharingManager.get_NetConnectionProps(connection);
        string guid = props.Guid;
        notFoundGuids.Remove(guid);
        // The factory runs only for an unseen GUID, so the WLAN handler is attached once when an
        // adapter is added.
        adapterByGuid.GetOrAdd(guid, (newGuid) => {
          Adapter adapter = new Adapter(this, connection);
          logger.Info("added adapter: " + adapter.Name);
          adapterConfigurationChanged = true;
          WlanClient.WlanInterface wlanInterface = adapter.wlanInterface;
          if (wlanInterface != null) { wlanInterface.WlanNotification += OnWlanNotification; }
          return adapter;
        });
      }
      foreach (string guid in notFoundGuids)
      {
        Adapter adapter;
        if (adapterByGuid.TryRemove(guid, out adapter))
        {
          logger.Info("removed adapter: " + adapter.Name);
          adapterConfigurationChanged = true;
        } else {
          logger.Error("cannot remove adapter - key not found");
        }
      }
      // At most one event is raised per refresh, however many adapters came or went.
      if (adapterConfigurationChanged) { OnAdapterConfigurationChange(); }
    }
    
    private static Logger logger = LogManager.GetLogger("AdapterManager");
  }
}
