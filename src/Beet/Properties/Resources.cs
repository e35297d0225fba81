namespace Beet.Properties {

    /// <summary>
    /// The program's resources: the translation file's name, the update feed and the tray balloons' icon.
    /// </summary>
    internal class Resources {

        private static global::System.Drawing.Icon beetIcon;

        internal static string i18n {
            get { return "i18n.txt"; }
        }

        internal static string UpdateSource {
            get { return "http://www.hotspot-app.example/app/update.xml"; }
        }

        internal static global::System.Drawing.Icon BeetIcon {
            get {
                if (beetIcon == null) {
                    beetIcon = new global::System.Drawing.Icon(typeof(Resources).Assembly
                        .GetManifestResourceStream("Beet.Properties.BeetIcon.ico"));
                }
                return beetIcon;
            }
        }
    }
}
