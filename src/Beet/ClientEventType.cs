/*
 * Four values naming the kinds of events reported about a client.
 */
namespace Beet
{
    public enum ClientEventType
    {
        Join, Leave, StateChange, Identified
    }
}
