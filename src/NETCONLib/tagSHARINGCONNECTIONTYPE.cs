/*
 * Sharing side, 0 for public and 1 for private, used by INetSharingConfiguration.
 */
using System.Runtime.InteropServices;

namespace NETCONLib
{
    [TypeIdentifier("43e734ca-043d-4a70-9a2c-a8f254063d91", "NETCONLib.tagSHARINGCONNECTIONTYPE")]
	public enum tagSHARINGCONNECTIONTYPE
	{
		ICSSHARINGTYPE_PUBLIC,
		ICSSHARINGTYPE_PRIVATE
	}
}
