/*
 * Tracks the adapter assigned to one sharing role and reports it through the SubSystem On and
 * Failure flags. Each RefreshState maps the adapter status onto those flags and adds the sampled
 * traffic diff to VolumeBytes. EnableSharing applies the configured sharing type and restarts
 * sampling. NetUtils chains IPv4 helpers from an interface to its address, its subnet mask and its
 * network address.
 */
using System;
using Beet.net;
using System.Net;

namespace Beet
{
	public class Network : SubSystem
	{
		/// <summary>
		/// Falls back to 0 whenever no adapter is assigned, so callers need no null check;
		/// CurrentThroughputBps follows the same rule.
		/// </summary>
		public long MaxThroughputBps 
		{
			get
			{
				if (ActiveAdapter != null) {
					return ActiveAdapter.MaxThroughputBps;
				} else {
					return 0;
				}
			}
		}
		
		public long CurrentThroughputBps
		{
			get 
			{
				if (ActiveAdapter != null) {
					return ActiveAdapter.CurrentThroughputBps;
				} else {
					return 0;
				}
			}
		}
				
		/// <summary>
		/// Grows by the diff returned in each refresh while Connected or Active, and can be
		/// overwritten from outside to seed a stored total.
		/// </summary>
		public long VolumeBytes { get; set; }

		public Adapter ActiveAdapter{ get; set;
		}

		public Network(string role, Adapter.SharingType sharingType, bool requireConnectivity)
		{
			this.role = role;
			this.sharingType = sharingType;
			this.requireConnectivity = requireConnectivity;
		}

		private static NLog.Logger logger = NLog.LogManager.GetLogger("Network");
		private readonly Adapter.SharingType sharingType;
		private readonly string role;
		private readonly bool requireConnectivity;

		public override void RefreshState()
		{
			Adapter adapter = ActiveAdapter;

			if (adapter == null) {
				Failure = SubSystemFailure.SystemNotAvailable; // well, "adapter not available"; should not happen
				On = false;
				return;
			}

			Adapter.Status state = adapter.GetStatus();
			// Statuses without a case here leave On and Failure as they were after the previous
			// refresh.
			switch (state) {
				case Adapter.Status.Connected:
				case Adapter.Status.Active:
					// Example: with requireConnectivity true, an Active adapter stays off even
					// when its sharing type matches; with false, it counts as on in either status.
					On = ((adapter.GetSharingType() == sharingType) &&
						(!requireConnectivity || (state == Adapter.Status.Connected)));
					VolumeBytes += adapter.SampleAndReturnDiffVolumeBytes();
					Failure = SubSystemFailure.None;
					break;
				case Adapter.Status.Deactivated:
					Failure = SubSystemFailure.Deactivated;
					On = false;
					break;
				case Adapter.Status.TurnedOff:
					Failure = SubSystemFailure.TurnedOff;
					On = false;
					break;
			}
		}
		public void EnableSharing()
		{
			logger.Info("start enable " + role + " network");

			Adapter adapter = ActiveAdapter;
			if (adapter == null)
			{
				logger.Warn("no " + role + " adapter");
			}
			else
			{
				try
				{
					logger.Info("enable " + role + "sharing on adapter " + adapter.Name);
					adapter.SetSharingType(sharingType);
					adapter.ResetSampling();
				}
				catch (System.Exception e)
				{
					// Failures are logged and swallowed, so whether sharing took effect only shows
					// in the sharing-type check of a later RefreshState.
					logger.ErrorException("cannot enable " + role + " sharing", e);
				}
			}

			logger.Info("completed enable " + role + " network");
		}

		public override string ToString()
		{
			if (ActiveAdapter != null)
			{
				return ActiveAdapter.Name;
			}
			else
			{
				return role + " network";
			}
		}

	}

	internal class NetUtils
	{
		public static IPAddress GetIPv4AddressFromNetworkInterface(System.Net.NetworkInformation.NetworkInterface networkInterface)
		{
			var list = networkInterface.GetIPProperties().UnicastAddresses;
			for (int i = 0; i < list.Count; i++)
			{
				IPAddress address = list[i].Address;
				// Returns the first IPv4 unicast address outside the 169.254.x.x link-local range;
				// throws ArgumentException when none qualifies.
				if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && 
					!address.ToString().StartsWith("169.254."))
				{
					return address;
				}
			}
			throw new System.ArgumentException(String.Format("no IPv4 address found for network interface '{0}'", networkInterface.Name));
		}

		public static IPAddress GetSubnetMaskFromIp(IPAddress address)
		{
			foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
			{
				foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uni in ni.GetIPProperties().UnicastAddresses)
				{
					// Scans every interface on the machine and returns the mask of the first IPv4
					// entry equal to the given address.
					if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.Equals(uni.Address))
					{
						return uni.IPv4Mask;
					}
				}
			}
			throw new System.ArgumentException(String.Format("cannot find subnetmask for IP address '{0}'", address));
		}

		public static IPAddress GetIPv4NetworkAddress(IPAddress address, IPAddress subnet)
		{
			IPAddress ipAddress = null;
			if (address != null && subnet != null)
			{
				String separator = ".";
				byte[] addressBytes = address.GetAddressBytes();
				byte[] subnetBytes = subnet.GetAddressBytes();
				byte[] resultBytes = new byte[4];

				for (int i = 0; i < 4; i++)
				{
					resultBytes[i] = (byte)(addressBytes[i] & subnetBytes[i]);
				}

				ipAddress = IPAddress.Parse(resultBytes[0] + separator + resultBytes[1] + separator + resultBytes[2] + separator + resultBytes[3]);
			}
			return ipAddress;
		}
	}
}
