/*
 * Runs a software Wi-Fi access point on the hosted network API as a subsystem. ChangeParams only
 * records a new SSID and password and flags them as pending. RefreshState pushes pending settings
 * through CommitParams, then polls the network status to update On, Failure, the peer count and
 * the channel. EnableSoftAp and DisableSoftAp start and stop the network; if the forced call
 * throws, they fall back to the non-forced one.
 */
using NLog;
using System;

namespace Beet {
    public class SoftAccessPoint : SubSystem {

        public readonly HostedNetwork hostedNetwork;
        private static Logger logger = LogManager.GetLogger("SoftAp");

        public string Ssid { get; private set; }
        public string Password { get; private set; }
        public int ConnectedDevices { get; private set; }
        public int Channel { get; private set; }

        /// <summary>
        /// Set by ChangeParams and cleared only when both the SSID and the key commit successfully,
        /// so a failed commit is retried on every RefreshState.
        /// </summary>
        private bool paramsChanged;

        public SoftAccessPoint(HostedNetwork hostedNetwork) {
            this.hostedNetwork = hostedNetwork;
        }

        public void ChangeParams(string ssid, string password) {
            this.Ssid = ssid;
            this.Password = password;
            // Clears any earlier invalid-SSID or invalid-password failure until the next commit
            // judges the new values.
            this.Failure = SubSystemFailure.None;
            this.paramsChanged = true;
        }

        public override void RefreshState() {
            // Snapshot taken before CommitParams, which clears the flag on success. It decides
            // whether an active network gets its security settings refreshed, whether or not the
            // commit succeeded.
            bool oldParamsChanged = paramsChanged;
            try {
                if (paramsChanged) {
                    CommitParams();
                }
            } catch (Exception e) {
                logger.ErrorException("cannot configure soft AP: " + e.Message, e);
                // paramsChanged stays set, so the commit is retried. In the active case below,
                // Failure is reset to None anyway.
                Failure = SubSystemFailure.Unspecified;
            }
            var st = GetHostedNetworkState();
            // Any state other than these three leaves On unchanged.
            switch (st) {
                case WinAPI.WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active:
                    if (oldParamsChanged) {
                        hostedNetwork.HostedNetworkRefreshSecuritySettings();
                    }
                    Failure = SubSystemFailure.None;
                    On = true;
                    break;
                // This state is also what a failed status query returns.
                case WinAPI.WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_unavailable:
                    On = false;
                    break;
                case WinAPI.WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_idle:
                    On = false;
                    break;
            }
        }

        private void CommitParams() {
            // The SSID is set first. If it fails, the key step is skipped, Failure records the
            // reason and the flag stays set.
            var reason = hostedNetwork.HostedNetworkSetConnectionSettings(Ssid, 100);
            if (reason != WinAPI.WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success) {

                switch (reason) {
                    case WinAPI.WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_bad_parameters:
                        this.Failure = SubSystemFailure.InvalidSsid;
                        break;
                    default:
                        this.Failure = SubSystemFailure.Unspecified;
                        break;
                }
                return;
            }

            // A bad_parameters result here means the password was rejected, so it maps to
            // InvalidPassword.
            reason = hostedNetwork.HostedNetworkSetSecondaryKey(Password, true, true);
            if (reason != WinAPI.WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success) {

                switch (reason) {
                    case WinAPI.WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_bad_parameters:
                        this.Failure = SubSystemFailure.InvalidPassword;
                        break;
                    default:
                        this.Failure = SubSystemFailure.Unspecified;
                        break;
                }
                return;
            }

            // Reached only when both calls returned success.
            paramsChanged = false;
        }

        public void EnableSoftAp() {
            logger.Info("start enable soft AP");

            try {
                // Commits regardless of paramsChanged. Only a thrown exception stops the start; a
                // rejected SSID or key only sets Failure, and the start is still attempted.
                CommitParams();
            } catch (Exception e) {
                logger.ErrorException("cannot configure soft AP", e);
                return;
            }

            try {
                // If the forced start throws, the non-forced start is tried; the method gives up
                // only if both throw.
                hostedNetwork.HostedNetworkForceStart();
            } catch (Exception e) {
                logger.WarnException("cannot force soft AP start, trying restricted mode", e);
                try {
                    hostedNetwork.HostedNetworkStartUsing();
                } catch (Exception e2) {
                    logger.ErrorException("cannot start soft AP", e2);
                    return;
                }
            }

            logger.Info("completed enable soft AP");
        }

        public void DisableSoftAp() {
            logger.Info("start disable soft AP");

            try {
                hostedNetwork.HostedNetworkForceStop();
            } catch (Exception e) {
                logger.WarnException("cannot force stop AP start, trying restricted mode", e);
                try {
                    hostedNetwork.HostedNetworkStopUsing();
                } catch (Exception e2) {
                    logger.ErrorException("cannot stop soft AP", e2);
                    return;
                }
            }

            // Reached only when one of the stop calls succeeded; if both throw, the earlier
            // Failure is kept.
            this.Failure = SubSystemFailure.None;

            logger.Info("completed disable soft AP");
        }

        private WinAPI.WLAN_HOSTED_NETWORK_STATE GetHostedNetworkState() {
            try {
                WinAPI.WlanHostedNetworkStatusHeader status = hostedNetwork.HostedNetworkQueryStatus();
                // These counters are updated only on a successful query; if the query throws, they
                // keep their previous values.
                ConnectedDevices = (int)status.NumberOfPeers;
                Channel = (int)status.ChannelFrequency;
                return status.HostedNetworkState;
            } catch (Exception e) {
                logger.WarnException("cannot access hosted network API", e);
                return WinAPI.WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_unavailable;
            }
        }

        public override string ToString() {
            return "Soft Accesspoint";
        }
    }
}
