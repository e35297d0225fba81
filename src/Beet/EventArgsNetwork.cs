using System;

namespace Beet {
    /// <summary>
    /// Carries what happened to the hosted network or its radio.
    /// </summary>
    public class EventArgsNetwork : EventArgs {
        public NetworkEventType NetworkEventType { get; private set; }

        public EventArgsNetwork(NetworkEventType networkEventType) {
            NetworkEventType = networkEventType;
        }
    }
}
