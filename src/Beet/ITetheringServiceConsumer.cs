/*
 * Callback receiving new connectivity and sharing status plus the client list.
 */
using System.Collections.Generic;
namespace Beet
{
    public interface ITetheringServiceConsumer
    {
        void OnStatusChanged(NetworkStatus newConnectivityStatus, NetworkStatus newSharingStatus, List<Client> clients);
    }
}
