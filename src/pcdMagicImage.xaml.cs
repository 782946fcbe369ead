/*
 * Shows one decoded image file as a page and drives its processing. The constructor creates a
 * pcdProcessor, setParameters and parseFile prepare it, and processImage runs the slow encode on a
 * new thread through ImageWork. The completion handler then loads the encoded stream into the
 * Image control, or navigates back to the start page and shows an error. adjustSize scales the
 * view, either to fit the scroll viewer or by the zoom commands, and never above 100%.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.ComponentModel;

namespace pcdMagic
{
    /// <summary>
    /// Interaction logic for pcdMagicImage.xaml
    /// </summary>
    public partial class pcdMagicImage : Page
    {
        /// <summary>
        /// Null when the processor couldn't be created; each method that uses it checks this first,
        /// apart from the worker and completion handlers, which run only after processImage has
        /// checked it.
        /// </summary>
        pcdProcessor pcdEngine;
        StartPage thePage;
        String theFile;
        /// <summary>
        /// While true, the scale follows the scroll viewer's size; any zoom command except Fit
        /// clears it.
        /// </summary>
        bool fitImage;
        /// <summary>
        /// Size of the loaded bitmap, used by adjustSize to work out the fit scale.
        /// </summary>
        double imageWidth;
        double imageHeight;

        public pcdMagicImage()
        {
            this.InitializeComponent();
            pcdEngine = null;     
            fitImage = true;
        }


        /// <summary>
        /// A failure while creating pcdProcessor is shown to the user and leaves pcdEngine null, so
        /// later calls on this page do nothing.
        /// </summary>
        public pcdMagicImage(String file, StartPage initialPage) : this()
        {
            thePage = initialPage;
            theFile = file;
            try
            {
                pcdEngine = new pcdProcessor();
            }
            catch (Exception e)
            {
                pcdEngine = null;
                MessageBox.Show(e.Message.ToString(), "pcdMagic Unexpected Error");
            }
        }

        public void setParameters(bool doTIFF, int scanSelect, int filmSelect, int sizeSelect)
        {
            if (pcdEngine != null)
            {
                pcdEngine.setParameters(doTIFF, scanSelect, filmSelect, sizeSelect);
            }
        }

        public void parseFile()
        {
            parseFile(theFile);
        }

        /// <summary>
        /// Parsing runs on the UI thread under a wait cursor. A failed parse shows the decoder's
        /// error, and a successful one with non-empty error text shows that text as a warning.
        /// </summary>
        public void parseFile(String file)
        {
            if (pcdEngine != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;

                pcdEngine.parseFile(file, CryptoFactory.Instance.isValidLicence());
                Mouse.OverrideCursor = null;
                if (pcdEngine.parseResult == false)
                {
                    MessageBox.Show(pcdEngine.errorString, "pcdMagic Error");
                }
                else
                {
                    if (pcdEngine.errorString != "")
                    {
                        MessageBox.Show(pcdEngine.errorString, "pcdMagic Warning");
                    }
                }
            }
        }

        /// <summary>
        /// Runs only after a successful parse. The thread is STA because the work builds WPF
        /// drawing and imaging objects, and it's a foreground thread, so the process stays alive
        /// until it finishes.
        /// </summary>
        public void processImage()
        {
            if (pcdEngine != null && pcdEngine.parseResult == true)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                ImageWork theWork = new ImageWork(this);
                System.Threading.Thread newThread = new System.Threading.Thread(theWork.DoWork);
                newThread.SetApartmentState(System.Threading.ApartmentState.STA);
                newThread.IsBackground = false;
                newThread.Start();
            }
        }

        public void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            pcdEngine.processImage(false);
        }

        /// <summary>
        /// If the worker produced no stream, because it threw or skipped the work, processing is
        /// run again here on the UI thread. A worker exception, or no stream with error text, sends
        /// the user back to the start page; otherwise the stream is decoded into a BitmapImage and
        /// shown fitted.
        /// </summary>
        public void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (pcdEngine.getProcessedBitmap() == null)
            {
                pcdEngine.processImage(true);
            }

            if (e == null || e.Cancelled == false)
            {
                if (e != null && e.Error != null)
                {
                    pcdEngine.closeProcessedBitMap();
                    this.image1.Source = null;
                    NavigationService.Navigate(thePage);
                    MessageBox.Show(e.Error.Message, "pcdMagic Error");
                }
                else if (pcdEngine.getProcessedBitmap() == null && pcdEngine.errorString != null)
                {
                    this.image1.Source = null;
                    NavigationService.Navigate(thePage);
                    MessageBox.Show(pcdEngine.errorString, "pcdMagic Error");
                }
                else if (pcdEngine.getProcessedBitmap() != null)
                {
                    BitmapImage myBitmapImage = new BitmapImage();

                    // BitmapImage.StreamSource must be in a BeginInit/EndInit block.
                    myBitmapImage.BeginInit();
                    myBitmapImage.CacheOption = BitmapCacheOption.OnLoad;   // avoid holding a lock on internals
                    // Rewound because encoding and the file copy leave the stream's position at
                    // its end.
                    pcdEngine.getProcessedBitmap().Seek(0, System.IO.SeekOrigin.Begin);
                    myBitmapImage.StreamSource = pcdEngine.getProcessedBitmap();
                    myBitmapImage.EndInit();

                    // Safe to close here because the OnLoad cache option has read the pixels
                    // during EndInit.
                    pcdEngine.closeProcessedBitMap();

                    imageWidth = myBitmapImage.Width;
                    imageHeight = myBitmapImage.Height;

                    fitImage = true;
                    adjustSize(1.0);
                    this.image1.Source = myBitmapImage;
                }
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// In fit mode the scale is the smaller of the two viewer-to-image ratios, using one pixel
        /// less than the viewer. For example, a 801×601 viewer and a 1600×1200 image give 800/1600
        /// = 0.5 and 600/1200 = 0.5, so the scale is 0.5. Any result above 1.0 is cut to 1.0.
        /// </summary>
        void adjustSize(double adjustTo)
        {
            if (fitImage)
            {
                double hAdjust = scrollViewer1.ActualWidth-1;
                hAdjust /= imageWidth;

                double vAdjust = scrollViewer1.ActualHeight-1;
                vAdjust /= imageHeight;

                adjustTo = hAdjust < vAdjust ? hAdjust : vAdjust;
            }

            if (adjustTo > 1.0)
            {
                adjustTo = 1.0;
            }

            myScaleTransform.ScaleX = adjustTo; 
            myScaleTransform.ScaleY = adjustTo;
        }

        private void MenuItem_Close(Object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(thePage);
        }

        private void scrollViewer1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (fitImage)
            {
                // The value passed is ignored while fitImage is true; adjustSize recomputes the
                // fit from the new viewer size.
                adjustSize(this.myScaleTransform.ScaleX);
            }
        }

        public void MenuItem_ZoomIn(Object sender, RoutedEventArgs e)
        {
            fitImage = false;
            // Doubles the current scale, still capped at 1.0, so 0.25 becomes 0.5 and 1.0 stays
            // 1.0.
            adjustSize(this.myScaleTransform.ScaleX*2.0);
        }

        public void MenuItem_ZoomOut(Object sender, RoutedEventArgs e)
        {
            fitImage = false;
            adjustSize(this.myScaleTransform.ScaleX/2.0);
        }

        public void MenuItem_ZoomTo1(Object sender, RoutedEventArgs e)
        {
            fitImage = false;
            adjustSize(1.0);
        }

        public void MenuItem_ZoomFit(Object sender, RoutedEventArgs e)
        {
            fitImage = true;
            adjustSize(1.0);
        }

        public void MenuItem_Properties(Object sender, RoutedEventArgs e)
        {
            // Builds a fresh metadata list from the decoder each time and shows it on its own
            // page, which is given this page to return to.
            if (pcdEngine != null)
            {
                MetaDataPage metaDataPage = new MetaDataPage(pcdEngine.metaDataCollection(), this);
                NavigationService.Navigate(metaDataPage);
            }
        }

    }
}
