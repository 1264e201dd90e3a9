/*
 * Window that shows a log event view model, keeping it from construction and attaching it as the
 * data context once the window has loaded.
 */
using CALVELIA.LanneNex.ViewModels;
using System.Windows;

namespace CALVELIA.LanneNex.Views
{
    /// <summary>
    /// Interaction logic for LogEventInfoView.xaml
    /// </summary>
    public partial class LogEventInfoView : Window
    {
        LogEventInfoViewModel _viewModel;

        #region ctor
        public LogEventInfoView(LogEventInfoViewModel viewModel)
        {
            InitializeComponent();

            this._viewModel = viewModel;
        }
        #endregion ctor

        #region Event Handlers
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model given to the constructor becomes the binding source only when Loaded
            // fires.
            DataContext = _viewModel;
        }
        #endregion Event Handlers
    }
}
