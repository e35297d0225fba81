/*
 * Shows a WPF about window with the executing assembly's version in a localized message, closes it
 * on OK, and passes two hyperlink clicks to the application's browser opener.
 */
using System.Windows;
using System.Windows.Controls;
using Beet.i18n;
using NLog;

namespace Beet {
  /// <summary>
  /// Interaction logic for aboutdialog.xaml
  /// </summary>
  public partial class AboutDialog : Window {

    private static Logger logger = LogManager.GetLogger("AboutDialog");

    public App App { 
      // The `as` cast gives null when the running application is not an App.
      get { return Application.Current as App; }
    }
    
    public string Version { 
      get { return Message.Format("About.Version", 
          System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()); 
      }
    }
    
    public AboutDialog() {
      InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) {
      Close();
    }

    private void Hyperlink_Click(object sender, RoutedEventArgs e) {
      // The licence address comes from the translation table, so it can differ by language.
      App.OpenInBrowser(Translator.Instance.Lookup("License.3"));
    }

    private void Hyperlink_Click_1(object sender, RoutedEventArgs e) {
      App.OpenInBrowser("http://www.alsaro.example");
    }

  }
}
