/*
 * Tests how TetheringClient passes its state to a TetheringService: activation and its change
 * notice, settings, volume reset and the auto-deactivation timer. xUnit creates a new instance for
 * each test, so each test gets a fresh service and client. Dispose puts back the two shared
 * application settings the tests change. The client is built in the constructor after the stored
 * SSID is set, because the settings test checks what the client hands the service on creation.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Beet.Tests
{
    public class TetheringClientTests : IDisposable
    {
        /// <summary>
        /// These are captured when the instance is built, before any test writes to the shared
        /// settings.
        /// </summary>
        private readonly int savedMinutes = Properties.Settings.Default.AutoDeactivateMinutes;
        private readonly string savedSsid = Properties.Settings.Default.CustomSsid;
        private readonly TetheringService service = new TetheringService();
        private readonly TetheringClient client;

        public TetheringClientTests()
        {
            Properties.Settings.Default.CustomSsid = "stored-ssid";
            client = new TetheringClient(service);
        }

        public void Dispose()
        {
            client.Dispose();
            Properties.Settings.Default.AutoDeactivateMinutes = savedMinutes;
            Properties.Settings.Default.CustomSsid = savedSsid;
        }

        /// <summary>
        /// Reads a non-public instance field by reflection; a misspelt name makes GetField return
        /// null, so the test then fails with a NullReferenceException.
        /// </summary>
        private static object Private(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        [Fact]
        public void SettingActive_ReachesServiceAndRaisesPropertyChanged()
        {
            var raised = new ManualResetEventSlim();
            client.PropertyChanged += (s, e) => { if (e.PropertyName == "Active") raised.Set(); };
            Assert.Equal(StatusLevel.None, client.SharingStatus.Level);

            client.Active = true;

            Assert.True(service.GetActive());
            // Allows up to five seconds for the Active notification instead of expecting it before
            // the setter returns.
            Assert.True(raised.Wait(5000));
        }

        [Fact]
        public void Settings_StoredOnesOnCreationThenNewOnesReachService()
        {
            Assert.Equal("stored-ssid", service.GetSettings().CustomSsid);

            var settings = new Settings { CustomSsid = "new", CustomPassword = "secret12" };
            client.Settings = settings;

            Assert.Same(settings, service.GetSettings());
        }

        [Fact]
        public void ResetVolume_ClearsBothVolumes()
        {
            service.SetVolume(1000, 2000);

            client.ResetVolume();

            // Both volumes live in private Network fields of the service, so they are read by
            // reflection after the client resets them.
            Assert.Equal(0L, ((Network)Private(service, "sharingSourceNetwork")).VolumeBytes);
            Assert.Equal(0L, ((Network)Private(service, "sharingTargetNetwork")).VolumeBytes);
        }

        [Fact]
        public void AutoDeactivation_ArmedOnActivationExtendedAndDisarmedOnDeactivation()
        {
            Properties.Settings.Default.AutoDeactivateMinutes = 30;

            client.Active = true;
            Assert.True(client.AutoDeactivation.Armed);
            Assert.Equal(30, client.AutoDeactivation.MinutesToFire);

            client.AutoDeactivation.Extend(15);
            // Extending by zero leaves the count alone: 30 + 15 + 0 gives 45.
            client.AutoDeactivation.Extend(0);
            Assert.Equal(45, client.AutoDeactivation.MinutesToFire);

            client.Active = false;
            Assert.False(client.AutoDeactivation.Armed);
        }

        [Fact]
        public void AutoDeactivation_NotArmedWhenSettingIsZero()
        {
            // Zero minutes means activation must not arm the timer at all.
            Properties.Settings.Default.AutoDeactivateMinutes = 0;

            client.Active = true;

            Assert.False(client.AutoDeactivation.Armed);
        }

        [Fact]
        public void AutoDeactivation_FiringTurnsHotspotOff()
        {
            Properties.Settings.Default.AutoDeactivateMinutes = 30;
            client.Active = true;

            // Brings the armed one-shot timer forward instead of waiting 30 minutes.
            var timer = (Timer)Private(Private(client.AutoDeactivation, "scheduler"), "_timer");
            timer.Change(0, Timeout.Infinite);

            // The client disarms after turning the service off, so waiting on Armed covers both.
            Assert.True(SpinWait.SpinUntil(() => !client.AutoDeactivation.Armed, 5000));
            Assert.False(service.GetActive());
        }
    }
}
