/*
 * Disposable, change-notifying controller contract: settable Active and Settings, read-only
 * connectivity and sharing status, an extendable auto-deactivation handle, and ResetVolume.
 */
using System.ComponentModel;

namespace Beet
{

    public interface IAutoDeactivation {
        bool Armed { get; }
        int MinutesToFire { get; }
        void Extend(int minutes);
    }

    public interface ITetheringController : System.IDisposable, INotifyPropertyChanged
    {
        bool Active { get; set; }
        Settings Settings { get; set; }
        NetworkStatus ConnectivityStatus { get; }
        NetworkStatus SharingStatus { get; }
        IAutoDeactivation AutoDeactivation { get; }
        void ResetVolume();
    }

}
