/*
 * Connection states, valued 0 to 12, returned by INetConnectionProps.Status; the explicit numbers
 * must stay as listed because they cross the COM boundary as raw integers.
 */
using System.Runtime.InteropServices;

namespace NETCONLib
{
    [TypeIdentifier("43e734ca-043d-4a70-9a2c-a8f254063d91", "NETCONLib.tagNETCON_STATUS")]
	public enum tagNETCON_STATUS
	{
		NCS_DISCONNECTED = 0,
		NCS_CONNECTING = 1,
		NCS_CONNECTED = 2,
		NCS_DISCONNECTING = 3,
		NCS_HARDWARE_NOT_PRESENT = 4,
		NCS_HARDWARE_DISABLED = 5,
		NCS_HARDWARE_MALFUNCTION = 6,
		NCS_MEDIA_DISCONNECTED = 7,
		NCS_AUTHENTICATING = 8,
		NCS_AUTHENTICATION_SUCCEEDED = 9,
		NCS_AUTHENTICATION_FAILED = 10,
		NCS_INVALID_ADDRESS = 11,
		NCS_CREDENTIALS_REQUIRED = 12
	}
}
