/*
 * Hosts the main window, which restores the stored output, size, film and scanner choices into
 * radio buttons and sends dropped or start-up files into a frame, either as a single-image page or
 * as a batch page. Three getters turn the checked buttons back into numeric codes for each new
 * page. When an option changes, the open image page, if any, is reprocessed and the in-memory
 * settings are updated. The imagePage field tracks the image page on display and is cleared when
 * the frame navigates elsewhere.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using pcdMagic.Properties;

namespace pcdMagic
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The start page passed to every page created here.
        /// </summary>
        private StartPage initialPage;
        /// <summary>
        /// The single-image page on display, or null when the frame shows anything else;
        /// button_Checked and Window_TextInput do nothing while it is null.
        /// </summary>
        private pcdMagicImage imagePage;
        /// <summary>
        /// True only while the constructor restores stored choices, so any button_Checked calls
        /// raised by those assignments return early without writing settings back or reprocessing.
        /// </summary>
        private bool busyInitialising;

        public MainWindow()
        {
            InitializeComponent();
            initialPage = new StartPage();
            busyInitialising = true;

            jpegButton.IsChecked = !Settings.Default.doTIFF;
            tiffButton.IsChecked = Settings.Default.doTIFF;

            // Size codes 6 down to 1 each select one of the six larger buttons; 0 or any
            // out-of-range code falls back to kBase16Button, which getSizeSelection reports as 0.
            int sizeSelect = Settings.Default.pcdSizeSelect;
            sizeMaxButton.IsChecked = sizeSelect == 6;
            k64BaseButton.IsChecked = sizeSelect == 5;
            k16BaseButton.IsChecked = sizeSelect == 4;
            k4BaseButton.IsChecked = sizeSelect == 3;
            kBaseButton.IsChecked = sizeSelect == 2;
            kBase4Button.IsChecked = sizeSelect == 1;
            kBase16Button.IsChecked = sizeSelect < 1 || sizeSelect > 6;

            // Film codes 0, 2, 3 and 4 select their own button; 1 and any value outside 0..4
            // select GenericButton, so a bad stored value still leaves one choice checked.
            int filmSelect = Settings.Default.pcdFilmSelect;
            AutoFilmButton.IsChecked = filmSelect == 0;
            KodachromeButton.IsChecked = filmSelect == 4;
            E6Button.IsChecked = filmSelect == 3;
            NegativeButton.IsChecked = filmSelect == 2;
            GenericButton.IsChecked = filmSelect == 1 || filmSelect < 0 || filmSelect > 4;

            // Scanner codes other than 1 or 2 fall back to automatic, which getScannerSelection
            // reports as 0.
            int scannerSelect = Settings.Default.pcdScannerSelect;
            AutoScannerButton.IsChecked = scannerSelect != 1 && scannerSelect != 2;
            S4050Button.IsChecked = scannerSelect == 2;
            Pre4050Button.IsChecked = scannerSelect == 1;

            doButtonEnable();
            busyInitialising = false;
        }

        /// <summary>
        /// Returns a new array with array1 followed by array2; for lengths 2 and 3 the result has 5
        /// slots, with array2 starting at index 2.
        /// </summary>
        private string[] concatStringArrays(string[] array1, string[] array2)
        {
            string[] result = new string[array1.Length + array2.Length];
            array1.CopyTo(result, 0);
            array2.CopyTo(result, array1.Length);
            return result;
        }

        /// <summary>
        /// Appends one string by copying into an array one element longer, so each call reallocates
        /// the whole list.
        /// </summary>
        private string[] concatStringArrays(string[] array1, string s)
        {
            string[] result = new string[array1.Length + 1];
            array1.CopyTo(result, 0);
            result[array1.Length] = s;
            return result;
        }

        /// <summary>
        /// Checks buttons from largest to smallest and returns the first checked; 0 covers
        /// kBase16Button and the case where no size button is checked.
        /// </summary>
        private int getSizeSelection()
        {
            if (sizeMaxButton.IsChecked.Value)
                return 6;
            if (k64BaseButton.IsChecked.Value)
                return 5;
            if (k16BaseButton.IsChecked.Value)
                return 4;
            if (k4BaseButton.IsChecked.Value)
                return 3;
            if (kBaseButton.IsChecked.Value)
                return 2;
            if (kBase4Button.IsChecked.Value)
                return 1;
            return 0;
        }

        private int getScannerSelection()
        {
            if (S4050Button.IsChecked.Value)
                return 2;
            if (Pre4050Button.IsChecked.Value)
                return 1;
            return 0;
        }

        /// <summary>
        /// Codes 4 down to 1 for the specific films and 0 for automatic, the same values the
        /// constructor reads from settings.
        /// </summary>
        private int getFilmSelection()
        {
            if (KodachromeButton.IsChecked.Value)
                return 4;
            if (E6Button.IsChecked.Value)
                return 3;
            if (NegativeButton.IsChecked.Value)
                return 2;
            if (GenericButton.IsChecked.Value)
                return 1;
            return 0;
        }

        private void NavigationWindow_Drop(object sender, DragEventArgs e)
        {
            // Drops are ignored while the wait cursor is shown, the same condition under which the
            // drag handlers refuse the copy effect.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) || Mouse.OverrideCursor == Cursors.Wait)
                return;

            string[] dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Exactly one existing file opens as an image page; a single dropped folder fails
            // File.Exists and goes through the batch path instead.
            if (dropped.Length == 1 && File.Exists(dropped[0]))
            {
                imagePage = new pcdMagicImage(dropped[0], initialPage);
                // Parameters are set before parseFile and processImage, the same order
                // Window_Loaded uses.
                imagePage.setParameters(tiffButton.IsChecked.Value, getScannerSelection(), getFilmSelection(), getSizeSelection());
                imagePage.parseFile();
                imagePage.processImage();
                frame1.NavigationService.Navigate(imagePage);
                return;
            }

            string[] files = new string[0];
            // Folders contribute only their top-level *.pcd files; any other path is added
            // unchanged, even one that does not exist.
            foreach (string path in dropped)
            {
                if (Directory.Exists(path))
                {
                    string[] pcdFiles;
                    try
                    {
                        pcdFiles = Directory.GetFiles(path, "*.pcd");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // An unreadable or vanished folder is reported and skipped, so the rest of
                        // the drop is still batched.
                        MessageBox.Show(ex.Message, "pcdMagic Error");
                        continue;
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        MessageBox.Show(ex.Message, "pcdMagic Error");
                        continue;
                    }
                    files = concatStringArrays(files, pcdFiles);
                }
                else
                {
                    files = concatStringArrays(files, path);
                }
            }

            batchPage batch = new batchPage(initialPage, files, tiffButton.IsChecked.Value, getScannerSelection(), getFilmSelection(), getSizeSelection());
            frame1.NavigationService.Navigate(batch);
            // Cleared so that later option changes and zoom keys no longer act on a page that is
            // not shown.
            imagePage = null;
        }

        private void NavigationWindow_DragEnter(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) || Mouse.OverrideCursor == Cursors.Wait)
                e.Effects = DragDropEffects.None;
            else
                e.Effects = DragDropEffects.Copy;
            // Marking the event handled keeps the chosen effect from being overridden by default
            // drag processing.
            e.Handled = true;
        }

        private void NavigationWindow_DragOver(object sender, DragEventArgs e)
        {
            // The DragEnter check is repeated on every move, so the effect follows the busy state
            // if it changes during a drag.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) || Mouse.OverrideCursor == Cursors.Wait)
                e.Effects = DragDropEffects.None;
            else
                e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private void button_Checked(object sender, RoutedEventArgs e)
        {
            if (busyInitialising)
                return;

            if (imagePage != null)
            {
                imagePage.setParameters(tiffButton.IsChecked.Value, getScannerSelection(), getFilmSelection(), getSizeSelection());
                // Settings still hold the previous size here, so the file is re-parsed only when
                // the size choice changed; other option changes only reprocess the image.
                if (Settings.Default.pcdSizeSelect != getSizeSelection())
                    imagePage.parseFile();
                imagePage.processImage();
            }

            // Only the in-memory settings change here; Window_Closing writes them out.
            Settings.Default.doTIFF = tiffButton.IsChecked.Value;
            Settings.Default.pcdFilmSelect = getFilmSelection();
            Settings.Default.pcdScannerSelect = getScannerSelection();
            Settings.Default.pcdSizeSelect = getSizeSelection();
        }

        public void doButtonEnable(bool valid)
        {
            k64BaseButton.IsEnabled = true;
            k16BaseButton.IsEnabled = true;
            k4BaseButton.IsEnabled = true;
        }

        public void doButtonEnable()
        {
            doButtonEnable(true);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Settings.Default.Save();
        }

        private void licenseButton_Click(object sender, RoutedEventArgs e)
        {
            Page licensePage = new LicensePage(initialPage, this);
            frame1.NavigationService.Navigate(licensePage);
            // Leaving the image view clears imagePage, so keyboard zoom and option changes stop
            // acting on it.
            imagePage = null;
        }

        private void aboutButton_Click(object sender, RoutedEventArgs e)
        {
            AboutPage aboutPage = new AboutPage(initialPage);
            frame1.NavigationService.Navigate(aboutPage);
            imagePage = null;
        }

        private void helpButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationWindow helpWindow = new NavigationWindow();
            // The page opens in a separate window; a failed navigation is shown in a message box
            // and marked handled so the exception does not propagate.
            helpWindow.NavigationFailed += (failedSender, failedArgs) =>
            {
                MessageBox.Show("Navigation failed: " + failedArgs.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                failedArgs.Handled = true;
            };
            helpWindow.Source = new Uri("https://www.pcd-helpdesk.example/kb", UriKind.Absolute);
            helpWindow.Show();
        }

        private void supportButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same separate-window pattern as helpButton_Click with a different address.
            NavigationWindow supportWindow = new NavigationWindow();
            supportWindow.NavigationFailed += (failedSender, failedArgs) =>
            {
                MessageBox.Show("Navigation failed: " + failedArgs.Exception.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                failedArgs.Handled = true;
            };
            supportWindow.Source = new Uri("https://www.pcd-helpdesk.example/support", UriKind.Absolute);
            supportWindow.Show();
        }

        private void Window_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (imagePage == null)
                return;

            // Single-character zoom shortcuts forward to the image page's menu handlers with null
            // sender and arguments.
            if (e.Text == "+")
                imagePage.MenuItem_ZoomIn(null, null);
            if (e.Text == "-")
                imagePage.MenuItem_ZoomOut(null, null);
            if (e.Text == "1")
                imagePage.MenuItem_ZoomTo1(null, null);
            if (e.Text == "f")
                imagePage.MenuItem_ZoomFit(null, null);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string startFileName = (string)Application.Current.Properties["StartFileName"];
                // A start file with the .application extension is not opened as an image; the
                // start page is shown instead.
                if (startFileName != null && File.Exists(startFileName) && Path.GetExtension(startFileName).CompareTo(".application") != 0)
                {
                    imagePage = new pcdMagicImage(startFileName, initialPage);
                    imagePage.setParameters(tiffButton.IsChecked.Value, getScannerSelection(), getFilmSelection(), getSizeSelection());
                    imagePage.parseFile();
                    imagePage.processImage();
                    frame1.NavigationService.Navigate(imagePage);
                    // Cleared after use so a later Loaded event does not reopen the same file.
                    Application.Current.Properties["StartFileName"] = null;
                }
                else
                {
                    frame1.NavigationService.Navigate(initialPage);
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening the start file is reported here instead of leaving the
                // exception unhandled.
                MessageBox.Show(ex.Message, "pcdMagic Unexpected Error");
            }
        }
    }
}
