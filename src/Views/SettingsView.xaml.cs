/*
 * Settings dialog over a SettingsViewModel. While the window is open it binds the shared
 * SetCatalogCommand to a folder picker that stores the chosen input or output path in the model,
 * and OK sets DialogResult so the caller can apply the edited settings.
 */
using System.ComponentModel;
using System.Windows;
using CALVELIA.LanneNex.ViewModels;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace CALVELIA.LanneNex.Views
{
    /// <summary>
    /// Окно настроек
    /// </summary>
    public partial class SettingsView : Window
    {
        private SettingsViewModel _viewModel;

        public SettingsView(SettingsViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            DataContext = viewModel;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The command is bound on Loaded and cleared on Closing, so it targets only the window
            // currently open.
            AdapterCommands.SetCatalogCommand.Delegate(OnSetCatalog);
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            AdapterCommands.SetCatalogCommand.Delegate(null);
        }

        /// <summary>
        /// Выбор каталога входящих ("Input") или исходящих ЭД
        /// </summary>
        void OnSetCatalog(object param)
        {
            // Any parameter other than the exact string "Input", including null, selects the
            // output path.
            bool isInput = (param as string) == "Input";
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = isInput ? _viewModel.InputPath : _viewModel.OutputPath;
                // A cancelled picker leaves both paths unchanged.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                if (isInput)
                    _viewModel.InputPath = dialog.SelectedPath;
                else
                    _viewModel.OutputPath = dialog.SelectedPath;
            }
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
