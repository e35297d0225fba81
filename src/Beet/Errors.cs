using System.Management;
using Beet.i18n;

namespace Beet
{
    /// <summary>
    /// None means no status is known yet, which differs from Ok.
    /// </summary>
    public enum StatusLevel
    {
        None, Ok, Connecting, Error
    }

    /// <summary>
    /// Why a subsystem is not working; None also covers responses that were not recognised.
    /// </summary>
    public enum SubSystemFailure
    {
        /// <summary>
        /// Unrecognized response, or no failure
        /// </summary>
        None,

        /// <summary>
        /// Failed something unknown
        /// </summary>
        Unspecified,

        /// <summary>
        /// Not activated by the user
        /// </summary>
        Deactivated,

        /// <summary>
        /// Sharing or connectivity not available on the system or configured by the system
        /// </summary>
        SystemNotAvailable,

        /// <summary>
        /// Turned off by the user
        /// </summary>
        TurnedOff,

        /// <summary>
        /// Invalid password provided by the user
        /// </summary>
        InvalidPassword,

        /// <summary>
        /// Invalid SSID
        /// </summary>
        InvalidSsid
    }
}
