/*
 * Fills the start page's text block with the program's version and licence status once the grid
 * has loaded. The version comes from the assembly, or from the deployment when the app was network
 * deployed, and the licence check picks which notice follows it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Reflection;


namespace pcdMagic
{
    public partial class StartPage : Page
    {
        public StartPage()
        {
            this.InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            CryptoFactory theCrypto = CryptoFactory.Instance;

            String appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString().Substring(0, 5);
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                try
                {
                    appVersion = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
                }
                catch (System.Deployment.Application.InvalidDeploymentException) { }
            }


            if (theCrypto.isValidLicence())
            {
                textBlock2.Text = "pcdMagic version " + appVersion + "\n© 2010-2026 Jane Doe" + "\nLicensed version";
            }
            else
            {
                textBlock2.Text = "pcdMagic version " + appVersion + "\n© 2010-2026 Jane Doe" + "\nUnlicensed Demonstration Version\nImages will be watermarked";
            }
        }
    }
}
