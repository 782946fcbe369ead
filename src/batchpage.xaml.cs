/*
 * Converts a list of files one after another, showing progress and a result line per file. The
 * constructor calls the completion handler directly with null arguments to start the first file.
 * Each file is parsed on the UI thread, then processed on a new STA thread through BatchWork,
 * whose result is queued back through the dispatcher into the same handler. That handler reports
 * the outcome and starts the next file. The file index, the processor and the error, warning and
 * cancel flags are shared across these calls.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Media;
using System.Threading;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Threading;

namespace pcdMagic
{
	/// <summary>
	/// Description for batchpage.
	/// </summary>
	public partial class batchPage : System.Windows.Controls.Page
	{
        private StartPage thePage;
        private pcdProcessor theProcessor;
        private int fileIndex;
        private string[] fileList;
        private bool errorDidOccur;
        private bool warningDidOccur;
        private bool userDidCancel;
        /// <summary>
        /// The license is checked once, when the page is created, and the same result is passed to
        /// every parseFile call.
        /// </summary>
        private bool isValidLicense = CryptoFactory.Instance.isValidLicence();

		public batchPage(StartPage initialPage, string[] _fileList, bool doTIFF, int scanSelect, int filmSelect, int sizeSelect)
		{
			InitializeComponent();

			thePage = initialPage;
            fileIndex = 0;
            fileList = _fileList;

            theProcessor = new pcdProcessor();
            theProcessor.setParameters(doTIFF, scanSelect, filmSelect, sizeSelect);

            textBlock1.Text = "";
            textBlock1.AllowDrop = false;

            errorDidOccur = false;
            warningDidOccur = false;
            userDidCancel = false;
            Mouse.OverrideCursor = Cursors.Wait;
            // A null event argument means no error and no cancellation, and fileIndex 0 suppresses
            // the "converted ok" line, so this call only starts the first file.
            _backgroundWorker_RunWorkerCompleted(null, null);
		}

        /// <summary>
        /// Runs on the thread started by BatchWork; any exception is caught there and returned as
        /// the completion error.
        /// </summary>
        public void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            theProcessor.processImage(false);
        }

        public void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool done;

            if ((e != null && e.Cancelled) || userDidCancel)
            {
                // Setting the index to the list length makes the loop below go straight to the
                // finishing branch.
                fileIndex = fileList.Length;    // kill the process

                theProcessor.closeProcessedBitMap();
                textBlock1.Inlines.Add(new Italic(new Run("cancelled\nOperation cancelled by user")
                {
                    Foreground = Brushes.Red
                }));
            }
            else
            {

                // ensure the image is saved
                if (theProcessor.getProcessedBitmap() == null)
                {
                    // When no processed bitmap is present, including on the starting call before
                    // any file is parsed, processImage is called here with true on the UI thread.
                    theProcessor.processImage(true);    // true
                }

                // no point doing this if something has already bolloxed
                // as soon as you do this, you're prepared to report this as an error
                if (e != null && e.Error != null)
                {
                    // something exceptional happened

                    theProcessor.closeProcessedBitMap();
                    // e.Error is the exception captured in BatchWork.DoWork.
                    textBlock1.Inlines.Add(new Italic(new Run("Conversion failed: " + e.Error.Message + " \n")
                    {
                        Foreground = Brushes.Red
                    }));
                    errorDidOccur = true;
                }
                else if (theProcessor.getProcessedBitmap() == null && theProcessor.errorString != null)
                {
                    // something exceptional happened
                    textBlock1.Inlines.Add(new Italic(new Run("Conversion failed: " + theProcessor.errorString + " \n")
                    {
                        Foreground = Brushes.Red
                    }));
                    errorDidOccur = true;
                }
                else
                {
                    // some overall processing had occurred
                    // so now close out and look at the next file

                    theProcessor.closeProcessedBitMap();

                    // only say 'converted' if files other than the first (user did drag and drop) were processed
                    if (fileIndex != 0)
                    {
                        // After a file has been started the index was already incremented, for
                        // example to 1 after the first file, so only the starting call skips this
                        // message.
                        textBlock1.Inlines.Add(new Italic(new Run("converted ok\n")));
                    }
                }
            }

            done = false;
            // The loop repeats only when a file fails to parse, so the next file is tried at once;
            // a file that parses ends the loop, and the next step waits for its worker's
            // completion callback.
            while (!done)
            {
                done = true;

                if (fileIndex < fileList.Length)
                {
                    label1.Content = "Processing file " + (fileIndex + 1).ToString() + " of " + fileList.Length.ToString();

                    textBlock1.Inlines.Add(new Run("Converting "));
                    textBlock1.Inlines.Add(new Bold(new Run(fileList[fileIndex])));
                    textBlock1.Inlines.Add(new Run("... "));

                    // The value runs from 0 to 1; for example, starting the third of eight files
                    // gives 2 / 8 = 0.25.
                    progressBar1.Value = (double)fileIndex / (double)fileList.Length;
                    // The post-increment leaves fileIndex pointing at the next file to convert.
                    theProcessor.parseFile(fileList[fileIndex++], isValidLicense);

                    if (!theProcessor.parseResult)
                    {
                        textBlock1.Inlines.Add(new Italic(new Run("Conversion failed: " + theProcessor.errorString + "\n")
                        {
                            Foreground = Brushes.Red
                        }));
                        errorDidOccur = true;
                        done = false;
                    }
                    else
                    {
                        // A non-empty errorString after a successful parse counts as a warning and
                        // is appended to the same line.
                        if (theProcessor.errorString != "")
                        {
                            textBlock1.Inlines.Add(new Italic(new Run(" " + theProcessor.errorString + " ")));
                            warningDidOccur = true;
                        }

                        if (theProcessor.parseResult)
                        {
                            Thread thread = new Thread(new BatchWork(this).DoWork);
                            thread.SetApartmentState(ApartmentState.STA); // Needs to be STA for File Dialog since .NET 3.0
                            thread.Start();
                        }
                    }
                }
                else
                {
                    progressBar1.Value = 1;
                    button1.Content = "Done";
                    textBlock1.AllowDrop = true;
                    Mouse.OverrideCursor = null;

                    if (errorDidOccur)
                    {
                        label1.Content = "All files completed processing with some errors";
                        MessageBox.Show("One or more files could not be converted", "pcdMagic Error");
                    }
                    else if (warningDidOccur)
                    {
                        label1.Content = "All files completed processing with some warnings";
                        MessageBox.Show("All files were converted, but some warnings occurred", "pcdMagic Warning");
                    }
                    else
                    {
                        label1.Content = "All files completed processing";
                    }

                }
            }
        }

        /// <summary>
        /// Only sets the flag; a worker already running still finishes, and its completion call
        /// then sees the flag, closes the bitmap and ends the batch.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            userDidCancel = true;
            NavigationService nav = NavigationService.GetNavigationService(this);
            nav.Navigate(thePage);

        }
    }

    /// <summary>
    /// Runs one processing step off the UI thread for a batchPage and hands the outcome back to it.
    /// </summary>
    internal class BatchWork
    {
        #region Classes
        private batchPage batchPage;
        /// <summary>
        /// Holds the exception from the last DoWork, or null when it succeeded.
        /// </summary>
        private Exception e;

        // Constructor
        public BatchWork(batchPage _batchPage)
        {
            this.batchPage = _batchPage;
        }

        /// <summary>
        /// Reached on the UI thread through the dispatcher; cancelled is always passed as false, so
        /// cancellation is seen only through the page's own flag.
        /// </summary>
        public void workerComplete()
        {
            batchPage._backgroundWorker_RunWorkerCompleted(
                    this,  // sender
                    new RunWorkerCompletedEventArgs(null, e, false)); // e
        }


        public delegate void threadComplete();
        public void DoWork()
        {
            this.e = null;
            try
            {
                batchPage._backgroundWorker_DoWork(null, null);
            }
            catch (Exception e)
            {
                this.e = e;
            }

            // BeginInvoke queues the callback on the page's dispatcher, so the page's controls are
            // updated only on the UI thread.
            batchPage.Dispatcher.BeginInvoke(new threadComplete(this.workerComplete));

        }
        #endregion
    }
}
