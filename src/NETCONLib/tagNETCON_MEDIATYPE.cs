/*
 * Media kinds, valued 0 to 9, returned by INetConnectionProps.MediaType; TypeIdentifier lets types
 * with equal scope and name be treated as one.
 */
using System.Runtime.InteropServices;

namespace NETCONLib
{
    [TypeIdentifier("43e734ca-043d-4a70-9a2c-a8f254063d91", "NETCONLib.tagNETCON_MEDIATYPE")]
	public enum tagNETCON_MEDIATYPE
	{
		NCM_NONE = 0,
		NCM_DIRECT = 1,
		NCM_ISDN = 2,
		NCM_LAN = 3,
		NCM_PHONE = 4,
		NCM_TUNNEL = 5,
		NCM_PPPOE = 6,
		NCM_BRIDGE = 7,
		NCM_SHAREDACCESSHOST_LAN = 8,
		NCM_SHAREDACCESSHOST_RAS = 9
	}
}
