namespace Beet
{
    /// <summary>
    /// One network's state as last checked by the service; the amounts are null when no adapter
    /// is selected, and Detail (the channel line) is null when the channel is unknown.
    /// </summary>
    public class NetworkStatus
    {
        public StatusLevel Level { get; }
        public Amount Capacity { get; }
        public Amount Throughput { get; }
        public Amount Volume { get; }
        public string Scope { get; }
        public string Info { get; }
        public string Detail { get; }
        public string AdapterName { get; }
        public int ConnectedDevices { get; }

        public NetworkStatus(StatusLevel level, Amount capacity, Amount throughput, Amount volume,
            string scope, string info, string detail, string adapterName, int connectedDevices)
        {
            Level = level;
            Capacity = capacity;
            Throughput = throughput;
            Volume = volume;
            Scope = scope;
            Info = info;
            Detail = detail;
            AdapterName = adapterName;
            ConnectedDevices = connectedDevices;
        }
    }
}
