/*
 * Shows a metadata collection in a data grid and stretches its last column to fill the remaining
 * width. The sizing is repeated on load, on resize, and when the first column's width changes. A
 * button returns to the image page given to the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace pcdMagic
{
    public partial class MetaDataPage : Page
    {
        private double col0Width;
        private pcdMagicImage thePage;
        private bool firstPass = true;

        public MetaDataPage(object metaCollection, pcdMagicImage initialPage)
        {
            InitializeComponent();
            dataGrid1.DataContext = metaCollection;
            dataGrid1.RowHeaderWidth = 0;
            thePage = initialPage;
        }

        /// <summary>
        /// Gives the last column the width left over: with a 500-wide grid, no row header and other
        /// columns of 150 and 100, it becomes 500 - 0 - 2 - 250 = 248.
        /// </summary>
        private void dataGrid1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (firstPass)
                firstPass = false;

            DataGrid grid = (DataGrid)sender;
            // A zero render width means the grid has not been laid out yet.
            if (grid.RenderSize.Width == 0)
                return;

            double otherColumnsWidth = 0;
            DataGridColumn lastColumn = null;
            foreach (DataGridColumn column in grid.Columns)
            {
                otherColumnsWidth += column.ActualWidth;
                lastColumn = column;
            }
            otherColumnsWidth -= lastColumn.ActualWidth;
            lastColumn.Width = grid.ActualWidth - grid.RowHeaderWidth - 2 - otherColumnsWidth;
        }

        private void dataGrid1_Loaded(object sender, RoutedEventArgs e)
        {
            dataGrid1_SizeChanged(sender, null);
        }

        private void dataGrid1_LayoutUpdated(object sender, EventArgs e)
        {
            // col0Width starts at 0, so the first layout pass that measures the first column
            // triggers a resize.
            if (dataGrid1.Columns[0].ActualWidth != col0Width)
            {
                col0Width = dataGrid1.Columns[0].ActualWidth;
                dataGrid1_SizeChanged(dataGrid1, null);
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(thePage);
        }
    }
}
