/*
 * Runs the image page's processing step on a separate thread and reports back through the page's
 * dispatcher. DoWork records any exception the step throws, and workerComplete later passes that
 * exception to the page's completion handler inside a RunWorkerCompletedEventArgs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace pcdMagic
{
    class ImageWork
    {
        public delegate void threadComplete();

        pcdMagicImage imagePage;
        System.Exception e;

        public ImageWork(pcdMagicImage _imagePage)
        {
           imagePage = _imagePage;
        }

        public void workerComplete()
        {
            imagePage._backgroundWorker_RunWorkerCompleted(this, new RunWorkerCompletedEventArgs(null, e, false));
        }

        public void DoWork()
        {
            e = null;

            try
            {
                imagePage._backgroundWorker_DoWork(null, null);
            }
            catch (System.Exception _e)
            {
                e = _e;
            }
            
            // Queued instead of called directly, so the completion handler runs on the UI thread.
            imagePage.Dispatcher.BeginInvoke(new threadComplete(workerComplete));
        }
    }
}
