using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security.Principal;
using System.Threading;
using Beet.net;

namespace Beet
{
	/// <summary>
	/// Handler for the tethering service as implemented by the BEET core backend.
	/// </summary>
	public class TetheringService : ITetheringServiceProvider, IDisposable
	{
		private static NLog.Logger logger = NLog.LogManager.GetLogger("TetheringService");

		public TetheringService()
		{
			ConfigureThreadPool();

			// Lazy so the adapter manager and its change handler are only built on first use by
			// SelectAdapters or DisableSharing.
			adapterManagerRef = new Lazy<AdapterManager>(CreateAdapterManager);

			sharingEnabler = new Worker("enable sharing", EnableSharing);
			sharingDisabler = new Worker("disable sharing on all adapters", DisableSharing);

			// Without hosted network support softAccessPoint and both soft AP workers stay null,
			// and every later use checks softAccessPoint first.
			if (hostedNetwork.IsAvailable()) {
				softAccessPoint = new SoftAccessPoint(hostedNetwork);
				// Hosted network events only wake the status checker; all reactions happen in
				// CheckStatus.
				softAccessPoint.hostedNetwork.NetworkEvent += OnNetworkEvent;
				softApEnabler = new Worker("enable soft AP", softAccessPoint.EnableSoftAp);
				softApDisabler = new Worker("disable soft AP", softAccessPoint.DisableSoftAp);
			}

			statusChecker = new Watcher("status", CheckStatus);

			logger.Info("starting tethering service");
		}

		private void OnNetworkEvent(Object sender, EventArgsNetwork eventArgs)
		{
			logger.Debug(eventArgs.NetworkEventType);
			statusChecker.WakeUp();
		}

		/// <summary>
		/// Together with the timeout, activation is tried at most three times, each given 10 s (10
		/// * 1000 ms) before the next retry or the timeout error.
		/// </summary>
		public const int maxConnectionAttempts = 3;
		public const long connectionTimeoutMillis = 10 * 1000;

		// ================= Service API implementation, to be called by the UI =====================

		#region ITetheringServiceProvider

		/// <summary>
		/// Returns whether the tethering service is turned on.
		/// </summary>
		public bool GetActive()
		{
			return active;
		}

		/// <summary>
		/// Turn the tethering service on or off by triggering the service workers.
		/// </summary>
		public void SetActive(bool active)
		{
			this.active = active;
			// Clearing the attempt count makes the next CheckStatus treat this as a first attempt,
			// so it triggers activation or deactivation right away.
			ResetAttemptTracker();
			statusChecker.WakeUp();
		}

		public ITetheringServiceConsumer GetConsumer()
		{
			return serviceConsumer;
		}

		public void SetConsumer(ITetheringServiceConsumer consumer)
		{
			serviceConsumer = consumer;
			// Losing the consumer turns the service off, since nobody would receive status
			// anymore.
			if (consumer == null) {
				SetActive(false);
			}
		}

		public Settings GetSettings()
		{
			return settings;
		}

		public void SetSettings(Settings settings)
		{
			this.settings = settings;
			// Retries are reset only when SSID or password actually changed; unchanged settings
			// leave a running attempt alone.
			if (UpdateSoftAccessPointSettings()) {
				ResetAttemptTracker();
				statusChecker.WakeUp();
			}
		}

		public void SetVolume(long connectivityVolumeBytes, long sharingVolumeBytes)
		{
			// Overwrites the running totals that RefreshState keeps adding sampled differences to.
			sharingSourceNetwork.VolumeBytes = connectivityVolumeBytes;
			sharingTargetNetwork.VolumeBytes = sharingVolumeBytes;
		}

		#endregion ITetheringServiceProvider

		private readonly HostedNetwork hostedNetwork = new HostedNetwork();
		private readonly Network sharingSourceNetwork = new Network("source",
			Adapter.SharingType.EnabledAsSource, false);
		private readonly Network sharingTargetNetwork = new Network("target",
			Adapter.SharingType.EnabledAsTarget, true);

		private readonly Lazy<AdapterManager> adapterManagerRef;
		private readonly SoftAccessPoint softAccessPoint;

		// Worker vs. watcher:
		// Worker is a task at hand. Triggered by software. Doing some work once.
		// Watcher is a task at 'being'. Triggered by events. Continuously.
		private readonly Worker sharingEnabler;
		private readonly Worker softApEnabler;
		private readonly Worker sharingDisabler;
		private readonly Worker softApDisabler;
		private readonly Watcher statusChecker;

		private Stopwatch attemptTimer = new Stopwatch();

		private int attemptSeqNo = 0;

		private bool active = false;

		private ITetheringServiceConsumer serviceConsumer = null;

		private Settings settings = null;

		private NetworkStatus connectivityStatus = null;
		private NetworkStatus sharingStatus = null;

		private MdnsNameResolver mdnsNameResolver = null;

		private void ResetAttemptTracker()
		{
			attemptTimer.Restart();
			attemptSeqNo = 0;
		}

		// Called when an underlying independent adapterconfiguration changed.
		// The first attempt is reset to timestamp to give some more time on the adapter reconfiguration.
		private void AllowMoreAttempts()
		{
			attemptTimer.Restart();
			if (attemptSeqNo > 1) {
				attemptSeqNo = 1;
			}
		}

		/// <summary>
		/// Creates and returns the service's adapter manager.
		/// Also registers some events to ensure the adapter manager functions properly in the midst of the
		/// rest of the service.
		/// </summary>
		private AdapterManager CreateAdapterManager()
		{
			var adapterManager = new AdapterManager();
			adapterManager.AdapterConfigurationChange += AllowMoreAttempts;
			return adapterManager;
		}

		private bool UpdateSoftAccessPointSettings()
		{
			if (softAccessPoint != null) {
				// Assumes settings was set before; called only from SetSettings after assignment.
				String newSsid = settings.CustomSsid;
				String newPassword = settings.CustomPassword;
				// Plain string comparison, so a null SSID or password differs from an empty one.
				if (newSsid != softAccessPoint.Ssid || newPassword != softAccessPoint.Password) {
					softAccessPoint.ChangeParams(newSsid, newPassword);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Determine wether the virtual wifi adapter (soft-ap) is the applicable sharing target
		/// for the selected service parameter: ssid and password.
		/// </summary>
		private bool IsVirtualWifiSelected()
		{
			var targetAdapter = sharingTargetNetwork.ActiveAdapter;
			return (targetAdapter != null) && targetAdapter.IsVirtualWifi && (softAccessPoint != null);
		}

		/// <summary>
		/// Trigger workers to activate sharing and the
		/// virtual wifi adapter, including the hostednetwork, when applicable.
		/// </summary>
		private void TriggerActivation()
		{
			logger.Info("start trigger activation workers");

			// Counted before the workers run, so CheckStatus sees attempt 1 while the first
			// activation is still in progress.
			attemptSeqNo++;
			attemptTimer.Restart();
			if (attemptSeqNo > 1) {
				logger.Debug("retry attempt " + attemptSeqNo);
			}

			if (softAccessPoint != null) {
				// ensure the hostednetwork is down, harmless when already down
				softApDisabler.Cancel();

				// turn on the hostednetwork (aka the virtual adapter)
				softApEnabler.Execute();
			}

			// temporarily turn off sharing to ensure system consistency before
			// sharing can be activated.
			sharingDisabler.Cancel();
			sharingEnabler.Execute();

			logger.Info("completed trigger activation workers");
		}

		/// <summary>
		/// Trigger workers to deactivate sharing and the
		/// virtual wifi adapter, including the hostednetwork, if available.
		/// </summary>
		private void TriggerDeactivation()
		{
			logger.Info("start trigger deactivation workers");

			// Bumped so CheckStatus, which only deactivates at attempt 0, fires deactivation once
			// per SetActive(false).
			attemptSeqNo++;

			// abort EnableSharing() if running, job done of disable all.
			sharingEnabler.Cancel();

			// turn off sharing
			sharingDisabler.Execute();

			if (softAccessPoint != null) {
				// stop soft-ap activation if in progress
				softApEnabler.Cancel();

				// turn off the virtual adapter (the hostednetwork)
				softApDisabler.Execute();
			}

			logger.Info("completed trigger deactivation workers");
		}

		private static void ConfigureThreadPool()
		{
			int minWorkerThreads;
			int minCompletionThreads;
			ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionThreads);
			// Adds 6 to the current minimum; with a typical minimum of 2 this gives 8.
			minWorkerThreads += 6; // 8 would be a nice value
			logger.Info("configuring thread pool with " + minWorkerThreads
				+ " min threads and " + minCompletionThreads
				+ " min completion threads");
			ThreadPool.SetMinThreads(minWorkerThreads, minCompletionThreads);
		}

		private bool isAdmin()
		{
			return (new WindowsPrincipal(WindowsIdentity.GetCurrent()))
				.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Asserts the system is prepared correctly for the sharing service.
		/// </summary>
		private void CheckSharingInstalled()
		{
			// not needed for now
		}

		/// <summary>
		/// Select the best adapter among a list of candidates.
		/// </summary>
		private static Adapter SelectBest(String purpose, List<Candidate> candidates)
		{
			// remove all zero score candidates
			candidates.RemoveAll(c => c.score == 0);

			if (candidates.Count > 0) {
				// Candidate sorts descending by score; ties keep no guaranteed order since
				// List.Sort is not stable.
				candidates.Sort();
				var candidate = candidates[0];
				logger.Debug("selected " + candidate + " from " + candidates.Count + " candidate(s) as " + purpose);
				return candidate.adapter;
			} else {
				logger.Debug("no suitable candidate for " + purpose);
				return null;
			}
		}

		/// <summary>
		/// Selects adapters to be used as source and target of the network conduit.
		/// </summary>
		private void SelectAdapters()
		{
			var sourceCandidates = new List<Candidate>();
			var targetCandidates = new List<Candidate>();

			foreach (Adapter adapter in adapterManagerRef.Value.Adapters)
			{
				int sourceScore = 0;
				int targetScore = 0;

				bool isVirtualWifi = adapter.IsVirtualWifi;
				bool isVirtualWifiTargetCandidate = isVirtualWifi && (softAccessPoint != null);

				// Evaluate connection status
				switch (adapter.GetStatus()) {
					case Adapter.Status.Connected:
						// A connected Wi-Fi source (10000) beats a connected wired one (1000), and
						// any connected adapter beats merely active (200/100) or other (20/10)
						// ones.
						sourceScore = isVirtualWifi ? 0 : (adapter.IsWlan ? 10000 : 1000);
						// any connected adapter can be the target, but obstructs the virtual wifi
						targetScore = isVirtualWifiTargetCandidate ? 10000 : 1000;
						break;
					case Adapter.Status.Active:
						sourceScore = isVirtualWifi ? 0 : (adapter.IsWlan ? 200 : 100);
						targetScore = isVirtualWifiTargetCandidate ? 10000 : (adapter.IsWlan ? 50 : 100);
						break;
					default:
						int score = adapter.IsWlan ? 20 : 10;
						sourceScore = score;
						targetScore = score;
						break;
				}

				// Evaluate ip status
				if (adapter.GetGatewayAddress() != null) {
					// The +1 only breaks ties between otherwise equal adapters, e.g. 1001 over
					// 1000 when one has a gateway.
					sourceScore++;
				}

				sourceCandidates.Add(new Candidate(adapter, sourceScore));
				targetCandidates.Add(new Candidate(adapter, targetScore));
			}

			Adapter sourceAdapter = SelectBest("source", sourceCandidates);

			// Remove the source if any from the target candidates.
			targetCandidates.RemoveAll(c => c.adapter == sourceAdapter);

			Adapter targetAdapter = SelectBest("target", targetCandidates);

			sharingSourceNetwork.ActiveAdapter = sourceAdapter;

			Adapter oldTarget = sharingTargetNetwork.ActiveAdapter;
			if (oldTarget != targetAdapter) {
				// Cleanup the old target. This is to avoid seeing two sharings for a while,
				// when the network target moves from one adapter to another.
				if (oldTarget != null) {
					// Disabled synchronously before switching so two sharings never coexist while
					// the target moves.
					DisableSharing(oldTarget);
				}
				sharingTargetNetwork.ActiveAdapter = targetAdapter;
			}
		}

		/// <summary>
		/// Evaluates the progress of the service's workers, assetions of the system, evaluates connection status,
		/// and determines how to (re)trigger the workers to get travel between the status quo and the desired state
		/// of the tethering service.
		/// This function is lock-protected and serialized by the central <see cref="statusChecker"/> Watcher, and hence
		/// never called nested or parallel.
		/// </summary>
		private void CheckStatus()
		{
			// Determine the adapters for source and target of the shared network, per configuration then situation.
			SelectAdapters();

			// Investigate what has been setup/torndown meanwhile.
			var source = sharingSourceNetwork.ActiveAdapter;
			var targetAdapter = sharingTargetNetwork.ActiveAdapter;

			// Order matters for Find below: the first failing or not-on subsystem in this order is
			// the one reported.
			var subsystems = new List<SubSystem>();
			subsystems.Add(sharingTargetNetwork);
			if (IsVirtualWifiSelected()) {
				subsystems.Add(softAccessPoint);
			}
			subsystems.Add(sharingSourceNetwork);

			// Refresh status of all subsystems
			subsystems.ForEach(system => system.RefreshState());

			StatusLevel sharingLevel = StatusLevel.Error;
			string stateText = "unclear";

			// For logic simplicity, scope and status of the two networks are represented through specific bundles.
			// This prepares for the single-network-bridged solution later on.
			if (active) {
				// Evaluate whether or not all workers succeeded.
				// Workers are not by themselves responsible for a smooth handling of the Windows network
				// subsystems, too complex and dynamic. This is why they are doing a single task and then return.
				var fatalSubsystem = subsystems.Find(subSystem => subSystem.FailureIsFatal);

				bool fatalError = (fatalSubsystem != null);
				if (fatalError) {
					SubSystemFailure failure = fatalSubsystem.Failure;
					switch (failure) {

						case SubSystemFailure.Deactivated:
						case SubSystemFailure.SystemNotAvailable:
						case SubSystemFailure.TurnedOff:
						case SubSystemFailure.InvalidPassword:
						case SubSystemFailure.InvalidSsid:
							// The message key is built from the failure name, so each listed
							// failure needs a matching "Failure.<name>" entry in the translation
							// table.
							stateText = i18n.Message.Format("Failure." + failure.ToString(), fatalSubsystem.ToString());
							break;
						default:
							stateText = i18n.Message.Format("Service.SubSystemFailure", fatalSubsystem, failure);
							break;
					}
				} else {
					// Evaluate whether all subsystems are ready
					SubSystem subSystemWaitingForActivation = subsystems.Find(subSystem => !subSystem.On);
					var allReady = subSystemWaitingForActivation == null;
					if (allReady) {
						sharingLevel = StatusLevel.Ok;
						// All subsystems being on implies the target Network refreshed without
						// failure, so targetAdapter is not null here.
						if (targetAdapter.IsVirtualWifi) {
							stateText = i18n.Message.Format("Service.ActiveAs", softAccessPoint.Ssid);
						} else {
							stateText = i18n.Message.Format("Service.ActiveVia", targetAdapter.Name);
						}
						ResetAttemptTracker();
					} else {
						// Attempt 0 activates at once; later attempts wait out the timeout, then
						// retry until maxConnectionAttempts, then report a timeout.
						if (attemptSeqNo == 0) {	// the first attempt point
							TriggerActivation();
							sharingLevel = StatusLevel.Connecting;
						} else if (attemptTimer.ElapsedMilliseconds < connectionTimeoutMillis) {
							sharingLevel = StatusLevel.Connecting;
						} else if (attemptSeqNo < maxConnectionAttempts) {
							TriggerActivation();
							sharingLevel = StatusLevel.Connecting;
						} else {
							sharingLevel = StatusLevel.Error;
							stateText = i18n.Message.Format("Service.SubSystemTimeout", subSystemWaitingForActivation);
						}
					}
				}
				// Override stateText if in progress
				if (sharingLevel == StatusLevel.Connecting) {
					stateText = i18n.Message.Format(
						(attemptSeqNo <= 1) ? "Service.Activating" : "Service.RetryActivate");
				}
			} else {
				// Deactivation runs once per SetActive(false); attempt count is reset there and
				// incremented by TriggerDeactivation.
				if (attemptSeqNo == 0) {    // the first attempt point
					TriggerDeactivation();
				}
				sharingLevel = StatusLevel.None;
				stateText = i18n.Message.Format("Service.Inactive");
			}

			// Evaluate connectivity scope

			StatusLevel connectivityLevel = StatusLevel.None;
			string connectivityText = i18n.Message.Format("Service.NotConnected");
			if (source != null && source.GetStatus() == Adapter.Status.Connected) {
				connectivityLevel = StatusLevel.Ok;
				String ssid = source.GetSsid();
				if (ssid == null) {
					connectivityText = i18n.Message.Format("Service.ConnectedVia", source.Name);
				} else {
					connectivityText = i18n.Message.Format("Service.ConnectedTo", ssid);
				}
			}

			// construct network status bundles
			var sourceCapacity = "bit/s";
			Amount sharingSourceCapacity = null;
			Amount sharingSourceCurrentThoughtput = null;
			Amount sharingTargetCurrentThoughtput = null;
			var trafficUnit = "Bytes";
			Amount sharingSourceTraffic = null;
			Amount sharingTargetTraffic = null;
			int connectedDevices = 0;
			if (IsVirtualWifiSelected() && softAccessPoint.On) {
				connectedDevices = softAccessPoint.ConnectedDevices;
			}
			if (source != null) {
				// Construct data for UI graphics purpose only. Not critical.
				sharingSourceCapacity = new Amount(sharingSourceNetwork.MaxThroughputBps, sourceCapacity);
				sharingSourceCurrentThoughtput = new Amount(sharingSourceNetwork.CurrentThroughputBps, sourceCapacity);
				sharingSourceTraffic = new Amount(sharingSourceNetwork.VolumeBytes, trafficUnit);

				// re base the display scale to 1000 for the flash applet.
				sharingSourceCapacity.Rescale(4);
				sharingSourceCurrentThoughtput.Rescale(4);
				sharingSourceTraffic.Rescale(5); // mega not giga is more meaningful.

				if (sharingLevel == StatusLevel.Ok && targetAdapter != null) {
					sharingTargetCurrentThoughtput = new Amount(sharingTargetNetwork.CurrentThroughputBps, sourceCapacity);
					sharingTargetTraffic = new Amount(sharingTargetNetwork.VolumeBytes, trafficUnit);
					sharingTargetCurrentThoughtput.Rescale(4);
					sharingTargetTraffic.Rescale(5); // mega not giga is more meaningful.
				}

				// ceiling of 'max', make the value a magic numbers friendly
				int magicNumber = sharingSourceCapacity.ScaledValue < 16 ? 4 : 20;
				sharingSourceCapacity.Value = Math.Ceiling(
					sharingSourceCapacity.ScaledValue / magicNumber) * magicNumber * sharingSourceCapacity.Scale.Value;
			}

			string channelText = null;
			if (connectivityLevel == StatusLevel.Ok && source != null) {
				channelText = FormatChannel(source.GetChannel());
			}

			string sharingChannelText = null;
			if (sharingLevel == StatusLevel.Ok && targetAdapter != null) {
				if (targetAdapter.IsVirtualWifi && softAccessPoint != null) {
					sharingChannelText = FormatChannel(softAccessPoint.Channel);
				} else {
					sharingChannelText = FormatChannel(targetAdapter.GetChannel());
				}
			}

			connectivityStatus = new
				NetworkStatus(connectivityLevel, sharingSourceCapacity, sharingSourceCurrentThoughtput,
					sharingSourceTraffic, i18n.Message.Format("Service.Scopes.Connectivity"), connectivityText,
					channelText, source == null ? "" : source.Name, 0);

			sharingStatus = new
				NetworkStatus(active ? sharingLevel : StatusLevel.None, sharingSourceCapacity,
					sharingTargetCurrentThoughtput, sharingTargetTraffic, i18n.Message.Format("Service.Scopes.Sharing"),
					stateText, sharingChannelText, targetAdapter == null ? "" : targetAdapter.Name,
					connectedDevices);

			List<Client> clients = softAccessPoint == null ? new List<Client>() : softAccessPoint.hostedNetwork.Clients;

			// resolve names ...
			var app = (App)System.Windows.Application.Current;
			// Name resolution only runs while sharing is Ok, so targetAdapter is set here.
			if (app != null && app.DisplayConnectedDevices && StatusLevel.Ok == sharingStatus.Level)
			{
				IPAddress ipNetworkAddress = null;
				IPAddress subNetMask = null;
				try
				{
					IPAddress localAddress = NetUtils.GetIPv4AddressFromNetworkInterface(targetAdapter.networkInterface);
					subNetMask = NetUtils.GetSubnetMaskFromIp(localAddress);
					ipNetworkAddress = NetUtils.GetIPv4NetworkAddress(localAddress, subNetMask);

					// Update existing one, or create new one if the local address is not empty or changed
					if (mdnsNameResolver == null || mdnsNameResolver.LocalAddress == null || !localAddress.Equals(mdnsNameResolver.LocalAddress))
					{
						mdnsNameResolver = new MdnsNameResolver(localAddress);
					}
				}
				catch (Exception e)
				{
					// On failure the network address and mask stay null and the resolver keeps its
					// previous value, still passed to the ARP lookup and resolvers.
					logger.Info(e.Message);
				}

				// Get the list of all IP addresses present in the ARP table
				Beet.net.IpToMacAddress[] nativeArp = Arp.GetArpTable(ipNetworkAddress, subNetMask);

				foreach (Client client in clients)
				{
					if (client != null && String.IsNullOrEmpty(client.Name))
					{
						// Create a new worker to (re)solve the name of this client. 
						// Workers are serialized by design, and created on the fly since very unfrequently used.
						Worker workerToResolveClientName =
							new Worker("resolve name for " + client.MacAddress, () =>
								client.Resolve(nativeArp, mdnsNameResolver));
						workerToResolveClientName.Execute();
					}
				}
			}

			ITetheringServiceConsumer consumer = GetConsumer();
			if (consumer != null) {
				consumer.OnStatusChanged(connectivityStatus, sharingStatus, clients);
			}
		}

		private static string FormatChannel(int channel)
		{
			// Channel 0 means unknown and yields no channel text.
			if (channel == 0) {
				return null;
			}
			// Channels above 30 are shown as 5 GHz, the rest as 2.4 GHz.
			double freq = (channel > 30) ? 5.0 : 2.4;
			return i18n.Message.Format("Service.Channel", channel, freq);
		}


		/// <summary>
		/// Configure network(s) for the new sharing configuration.
		/// Serialized by the single worker instance, hence each network is configured one by another,
		/// and never more than once (would break the iteration below otherwise).
		/// </summary>
		public void EnableSharing()
		{
			sharingSourceNetwork.EnableSharing();
			sharingTargetNetwork.EnableSharing();
		}

		/// <summary>
		/// Call sharing disabler on any and all adapters configured as sharing source and sharing
		/// target
		/// </summary>
		public void DisableSharing()
		{
			logger.Info("start disable sharing on all adapters");
			foreach (Adapter adapter in adapterManagerRef.Value.Adapters)
			{
				DisableSharing(adapter);
			}
			logger.Info("completed disable sharing on all adapters");
		}

		/// <summary>
		/// Disable source and target adapters.
		/// </summary>
		public void DisableSharing(Adapter adapter)
		{
			try {
				adapter.SetSharingType(Adapter.SharingType.Disabled);
			} catch (Exception e) {
				logger.ErrorException("cannot disable sharing on adapter " + adapter.Name, e);
			}
		}

		public void Dispose()
		{
			// Only the status watcher is stopped; workers already running are not cancelled.
			statusChecker.Cancel();
		}

		private class Candidate : IComparable<Candidate>
		{
			public readonly Adapter adapter;
			public readonly int score;

			public Candidate(Adapter adapter, int score)
			{
				this.adapter = adapter;
				this.score = score;
			}

			public int CompareTo(Candidate that)
			{
				// Reversed comparison so higher scores sort first.
				return score > that.score ? -1 : (score == that.score ? 0 : 1);
			}

			public override string ToString()
			{
				return adapter.Name + ": score=" + score;
			}
		}
	}
}
