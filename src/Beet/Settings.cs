namespace Beet
{
    /// <summary>
    /// The hotspot's own settings: its network name and password.
    /// </summary>
    public class Settings
    {
        public string CustomSsid { get; set; }
        public string CustomPassword { get; set; }
    }
}
