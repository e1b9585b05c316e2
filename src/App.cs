/*
 * Configures the application: the constructor fills the static device list, and startup merges a
 * theme resource dictionary before creating and showing the main window. Static read-only
 * properties supply fixed display, contact and help strings to other code.
 */
namespace LEDController
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;


    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// As a const, this value is fixed at compile time and copied into any code that reads it.
        /// </summary>
        public const bool IsQualaBex = true;

        public App()
        {
            // Devices is static but set here in the instance constructor, so it reads as null
            // until the application object exists.
            Devices = new DeviceSet(new DeviceInfo[]
            {
                new DeviceInfo(4, "Sigma DMX Pro", 8, PatchingProtocol.RunlineAVR),
                new DeviceInfo(5, "Sigma Element Plus", 16, PatchingProtocol.RunlineSTM32)
            });
        }

        public static string Name
        {
            get { return "Sigma Editor"; }
        }

        public static string Company
        {
            get { return "QualaBex"; }
        }

        public static ImageSource CompanyLogo
        {
            // Each read creates a new BitmapImage from the packaged resource rather than returning
            // a shared one.
            get { return new BitmapImage(new Uri(@"pack://application:,,,/Resources/logo-mb.png")); }
        }

        public static string CompanyWebsite
        {
            get { return "https://qualabex.example"; }
        }

        public static string CompanyContacts
        {
            get { return "https://qualabex.example/contacts/"; }
        }

        public static string CompanyPhone
        {
            get { return "+0 (000) 000 00 00"; }
        }

        public static string CompanyEmail
        {
            get { return "support@briviza.example"; }
        }

        public static string HelpFileUrl
        {
            get { return "https://qualabex.example/upload/files/sigma_dmx_help.pdf"; }
        }

        /// <summary>
        /// The private setter limits assignment to this class, which sets it only in the
        /// constructor.
        /// </summary>
        public static DeviceSet Devices { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The theme is merged before the main window is constructed, so that window's resource
            // lookups can find the theme's entries.
            this.Resources.MergedDictionaries.Add(LoadComponent(new Uri("/Styles/Themes/QualabexTheme.xaml", UriKind.Relative)) as ResourceDictionary);

            var mainWindow = new MainWindow();
            mainWindow.Show();
        }
    }
}
