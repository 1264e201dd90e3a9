/*
 * Window that displays client information and closes itself through a shared close command. On
 * load it binds the view model and registers its own close handler; on closing it clears that
 * handler.
 */
using System.ComponentModel;
using System.Windows;

using CALVELIA.LanneNex.ViewModels;

namespace CALVELIA.LanneNex.Views
{
    public partial class RegInfoView : Window
    {
        private ClientInfoViewModel _viewModel;

        #region ctor
        public RegInfoView(ClientInfoViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
        }
        #endregion ctor
        #region Event Handlers
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = _viewModel;

            // From here on, invoking the close command calls OnClose and closes this window.
            AdapterCommands.CloseCommand.Delegate(OnClose);
        }
        #endregion Event Handlers

        void OnClose(object param) { Close(); }

        /// <summary>
        /// Passing null detaches this window's handler, so the command no longer refers to a closed
        /// window.
        /// </summary>
        void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unsubscribe
            AdapterCommands.CloseCommand.Delegate(null);
        }
    }
}
