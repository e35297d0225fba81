using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Beet
{
    /// <summary>
    /// The UI's side of the tethering service: hands changes to the service, keeps what it last
    /// reported and raises PropertyChanged on the thread that created the client.
    /// </summary>
    public class TetheringClient : ITetheringController, ITetheringServiceConsumer
    {
        private static readonly NetworkStatus noStatus =
            new NetworkStatus(StatusLevel.None, null, null, null, null, null, null, null, 0);

        private readonly ITetheringServiceProvider service;
        private readonly SynchronizationContext context;
        private readonly AutoDeactivation autoDeactivation;

        public event PropertyChangedEventHandler PropertyChanged;

        public TetheringClient(ITetheringServiceProvider service)
        {
            this.service = service;
            // On the UI thread this is the dispatcher's context; elsewhere events go to the pool.
            context = SynchronizationContext.Current ?? new SynchronizationContext();
            autoDeactivation = new AutoDeactivation(this);
            ConnectivityStatus = noStatus;
            SharingStatus = noStatus;
            Clients = new List<Client>();
            service.SetConsumer(this);
            service.SetSettings(new Settings {
                CustomSsid = Properties.Settings.Default.CustomSsid,
                CustomPassword = Properties.Settings.Default.CustomPassword
            });
        }

        /// <summary>
        /// Turning the hotspot on arms the auto-deactivation, turning it off disarms it.
        /// </summary>
        public bool Active
        {
            get { return service.GetActive(); }
            set
            {
                service.SetActive(value);
                if (value)
                    autoDeactivation.Arm();
                else
                    autoDeactivation.Disarm();
                OnPropertyChanged("Active");
            }
        }

        /// <summary>
        /// Only hands the settings to the service; storing them is up to the caller.
        /// </summary>
        public Settings Settings
        {
            get { return service.GetSettings(); }
            set
            {
                service.SetSettings(value);
                OnPropertyChanged("Settings");
            }
        }

        public NetworkStatus ConnectivityStatus { get; private set; }

        public NetworkStatus SharingStatus { get; private set; }

        /// <summary>
        /// The client list of the last status report, for the connected devices window.
        /// </summary>
        public List<Client> Clients { get; private set; }

        public IAutoDeactivation AutoDeactivation
        {
            get { return autoDeactivation; }
        }

        public void ResetVolume()
        {
            service.SetVolume(0, 0);
        }

        public void OnStatusChanged(NetworkStatus newConnectivityStatus, NetworkStatus newSharingStatus, List<Client> clients)
        {
            ConnectivityStatus = newConnectivityStatus;
            SharingStatus = newSharingStatus;
            Clients = clients;
            OnPropertyChanged("ConnectivityStatus");
            OnPropertyChanged("SharingStatus");
            OnPropertyChanged("Clients");
        }

        /// <summary>
        /// Taking the consumer away turns the service off (see TetheringService.SetConsumer).
        /// </summary>
        public void Dispose()
        {
            autoDeactivation.Disarm();
            service.SetConsumer(null);
            (service as IDisposable)?.Dispose();
        }

        private void OnPropertyChanged(string propertyName)
        {
            context.Post(_ => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)), null);
        }
    }
}
