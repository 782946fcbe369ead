/*
 * Shows the about page with the running assembly's version and a licensed or unlicensed notice,
 * chosen by the shared license check, and returns to the start page it was given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace pcdMagic
{
	/// <summary>
	/// Description for aboutpage.
	/// </summary>
	public partial class AboutPage : System.Windows.Controls.Page
	{
        private StartPage thePage;

		public AboutPage(StartPage initialPage)
		{
			thePage = initialPage;

			this.InitializeComponent();
            CryptoFactory theFactory = CryptoFactory.Instance;
            string theVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString().Substring(0, 5);
            if (theFactory.isValidLicence())
                textBlock1.Text = "pcdMagic version " + theVersion + "\n©" + " Copyright 2010-2026 Alex Sample" + "\n" + "Licensed version";
            else
                textBlock1.Text = "pcdMagic version " + theVersion + "\n©" + " Copyright 2010-2026 Alex Sample" + "\n" + "Unlicensed Demonstration Version\nImages will be watermarked";
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            NavigationService nav = NavigationService.GetNavigationService(this);
            // Navigates back to the same StartPage instance passed to the constructor rather than
            // to a new page.
            nav.Navigate(thePage);
        }
    }
}
