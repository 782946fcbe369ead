/*
 * Shows the Windows Store licence state without any code entry. A parameterless licence check runs
 * once on construction and then every second. It chooses between the OK image with a valid-licence
 * message and the blocked image with a watermark-trial message. The back button stops the timer,
 * re-enables the main window's buttons and navigates back to the page passed in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

using Windows.Foundation.Collections;
using Windows.ApplicationModel;
using Windows.Services.Store;
using Windows.Storage;

using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace pcdMagic
{
    /// <summary>
    /// Interaction logic for LicensePageStore.xaml
    /// </summary>
    public partial class LicensePageStore : Page
    {
        private StartPage thePage;

        private CryptoFactory cf;
        private ImageSource imgSourceOk;
        private ImageSource imgSourceBlocked;

        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        private MainWindow theWindow;

        /// <summary>
        /// Set false in the constructor; while it is false every tick overwrites textBlock1 with
        /// the licence message.
        /// </summary>
        private bool displayingDiagnostics;

        public LicensePageStore(StartPage returnPage, MainWindow _theWindow)
        {
            this.InitializeComponent();

            cf = CryptoFactory.Instance;
            imgSourceOk = new BitmapImage(new Uri("pack://application:,,,/item_ok2.png"));
            imgSourceBlocked = new BitmapImage(new Uri("pack://application:,,,/item_blocked2.png"));

            thePage = returnPage;
            theWindow = _theWindow;

            // Sets the image straight away so it does not wait for the first timer tick.
            dispatcherTimer_Tick(null, null);

            // Because this comes after the first check, the check's message is replaced by
            // "Working......". That text stays for about one second until the timer's first tick
            // writes the licence message again; the image from the first check remains.
            textBlock1.Text = "Working......";

            displayingDiagnostics = false;

            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Stopped first so ticks do not keep rewriting this page's controls after it has been
            // left.
            dispatcherTimer.Stop();

            theWindow.doButtonEnable(true);

            this.NavigationService.Navigate(thePage);
        }

        private async void buyButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens a separate window on the purchase page, so this page stays where it is in the
            // main navigation.
            NavigationWindow nw = new NavigationWindow();
            nw.Source = new Uri("https://www.vendor.example/pcdmagicwindows#buynow", UriKind.Absolute);
            nw.Show();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (cf.isValidLicence())
            {
                image1.Source = imgSourceOk;
                if (!displayingDiagnostics) textBlock1.Text = "Valid pcdMagic license from the Windows Store";
            }
            else
            {
                image1.Source = imgSourceBlocked;
                if (!displayingDiagnostics) textBlock1.Text = "Trial mode license from the Windows Store. Images will be watermarked";
            }
        }
    }
}
