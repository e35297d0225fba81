/*
 * Provider contract pairing getters and setters for activation, consumer and settings, plus
 * SetVolume taking connectivity and sharing byte counts.
 */
namespace Beet
{
    public interface ITetheringServiceProvider
    {
        bool GetActive();

        void SetActive(bool active);

        ITetheringServiceConsumer GetConsumer();
        
        void SetConsumer(ITetheringServiceConsumer consumer);

        Settings GetSettings();

        void SetSettings(Settings settings);

        void SetVolume(long connectivityVolumeBytes, long sharingVolumeBytes);
    }
}
