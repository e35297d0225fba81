/*
 * Network event kinds, with Wi-Fi stops split by network on or off.
 */
namespace Beet
{

    public enum NetworkEventType
    {
        Start,
        Stop,

        StartFail,

        WifiStart,
        WifiStopWhileNetworkOn,
        WifiStopWhileNetworkOff
    }

}
