using System.Windows;
using H.NotifyIcon.Core;
using CALVELIA.LanneNex.ViewModels;

namespace CALVELIA.LanneNex
{
    /// <summary>
    /// Главное окно: журнал, чат, контроль обмена и значок в трее
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly CALVELIAAdapterViewModel _viewModel;

        public MainWindow(CALVELIAAdapterViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        /// <summary>
        /// Окно закрывается командой выхода из меню значка в трее
        /// </summary>
        public bool IsExiting { get; private set; }

        /// <summary>
        /// Свернуть окно в трей
        /// </summary>
        public void HideToTray()
        {
            Hide();
            _viewModel.IsMinimized = true;
        }

        /// <summary>
        /// Всплывающее уведомление в трее
        /// </summary>
        public void ShowTrayNotification(string title, string text, bool isError)
        {
            if (_viewModel.IsTrayVisible)
                TrayIcon.ShowNotification(title, text, isError ? NotificationIcon.Error : NotificationIcon.Info);
        }

        private void Window_StateChanged(object sender, System.EventArgs e)
        {
            _viewModel.IsMinimized = WindowState == WindowState.Minimized;
        }

        private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            _viewModel.IsMinimized = false;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            IsExiting = true;
            Close();
        }
    }
}
