/*
 * Shows whether the licence code typed into a password box passes the licence check. It does this
 * by swapping between an OK image and a blocked image, once on construction and then every second.
 * The constructor fills the box from the saved licenseCode setting, so the first check reflects
 * the stored code. The OK button copies the box back to that setting, stops the timer, re-enables
 * the main window's buttons and navigates back to the page it was given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace pcdMagic
{
    /// <summary>
    /// Interaction logic for LicensePage.xaml
    /// </summary>
    public partial class LicensePage : Page
    {
        private StartPage thePage;

        private CryptoFactory cf;
        private ImageSource imgSourceOk;
        private ImageSource imgSourceBlocked;

        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        private MainWindow theWindow;

        public LicensePage(StartPage returnPage, MainWindow _theWindow)
        {
            this.InitializeComponent();

            cf = CryptoFactory.Instance;
            // Both images are decoded once here and reused by every tick, which only swaps
            // image1's Source.
            imgSourceOk = new BitmapImage(new Uri("pack://application:,,,/item_ok2.png"));
            imgSourceBlocked = new BitmapImage(new Uri("pack://application:,,,/item_blocked2.png"));

            thePage = returnPage;
            theWindow = _theWindow;

            passwordBox1.Password = Properties.Settings.Default.licenseCode;

            // Called directly so the image is right at once rather than a second later; the null
            // arguments are harmless because the handler never reads them.
            dispatcherTimer_Tick(null, null);

            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // The constructor reads this setting back into the box the next time the page is built
            // in this session.
            Properties.Settings.Default.licenseCode = passwordBox1.Password;
            // Stopped before leaving so the timer does not keep checking this page's box after
            // navigation.
            dispatcherTimer.Stop();

            theWindow.doButtonEnable(true);

            this.NavigationService.Navigate(thePage);
        }

        private async void buyButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationWindow nw = new NavigationWindow();
            nw.Source = new Uri("https://www.vendor.example/pcdmagicwindows#buynow", UriKind.Absolute);
            nw.Show();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Trimming means a code pasted as " ABC " is checked as "ABC".
            if (cf.isValidLicence(passwordBox1.Password.Trim()))
            {
                image1.Source = imgSourceOk;
            }
            else
            {
                image1.Source = imgSourceBlocked;
            }
        }
    }
}
