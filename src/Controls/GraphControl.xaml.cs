/*
 * Forwards the control's new size to its GraphViewModel on every resize, queued on the dispatcher.
 * Each dimension is floored at 10, so a collapsed control still reports 10 by 10; without a
 * GraphViewModel as DataContext, resizes are ignored.
 */
using System.Windows.Controls;
using System.Windows;
using PaceMateApp.ViewModels;
using System; 
using PaceMateApp.Services;

namespace PaceMateApp.Controls
{
    public partial class GraphControl : UserControl
    {
        public GraphControl()
        {
            InitializeComponent();

            // Graph Resize
            this.SizeChanged += GraphControl_SizeChanged;
        }

        private void GraphControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.DataContext is GraphViewModel vm)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    vm.WindowWidth = Math.Max(10, e.NewSize.Width);
                    vm.WindowHeight = Math.Max(10, e.NewSize.Height);
                }));
            }
        }
    }
}
