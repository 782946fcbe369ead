/*
 * Records the file the app was launched with in Properties["StartFileName"], taken from deployment
 * activation data when present, else from the first command-line argument. It saves user settings
 * on exit and shows unhandled UI-thread exceptions in a message box instead of crashing.
 */
using System;
using System.Windows.Threading;

namespace pcdMagic
{

    public partial class App
    {

        private void OnExit(object sender, System.Windows.ExitEventArgs e)
        {
            pcdMagic.Properties.Settings.Default.Save();
        }

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {

            // Set first so the key exists even if the try below throws.
            this.Properties["StartFileName"] = null;

            try
            {
                if (AppDomain.CurrentDomain.SetupInformation.ActivationArguments == null
                    || AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData == null
                    || AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData.Length < 1)
                {
                    if (e.Args!=null && e.Args.Length!=0)
                    {
                        this.Properties["StartFileName"] = e.Args[0].ToString();
                    }
                    else
                    {
                        this.Properties["StartFileName"] = null;
                    }

                }
                else
                {
                    string fileName = AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData[0];
                    var p = new Uri(fileName);
                    fileName = p.LocalPath;
                    this.Properties["StartFileName"] = fileName;
                }
            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    this.Properties["StartFileName"] = null;
                }
            }
            // Called after the property is set, so Startup event handlers raised by the base can
            // already read it.
            base.OnStartup(e);

        }
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show(e.Exception.Message, "pcdMagic App level Error");
            // Marking it handled keeps the application running after the message.
            e.Handled = true;
        }


    }

}
