/*
 * Loads settings from LanneNex.ini next to the executable, builds the view model and main window,
 * hooks tray notifications and menu commands, then creates the service adapters from the INI
 * sections. The adapters start at once only when AutoStart is set. The settings command edits a
 * deep copy of the INI data. When the dialog is accepted with changes, it saves the file, updates
 * the logon Run entry, and rebuilds the adapters, restarting them if the ED adapter was running.
 * Closing the window hides it to the tray unless the tray Exit item is closing it, in which case
 * the adapters are released and the application shuts down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using CALVELIA.LanneNex.Helpers;
using CALVELIA.LanneNex.ServiceModel;
using CALVELIA.LanneNex.ViewModels;
using CALVELIA.LanneNex.Views;

namespace CALVELIA.LanneNex
{
    /// <summary>
    /// Запуск программы: настройки из LanneNex.ini, адаптеры, модель представления, главное окно и трей
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Per-user Run key: a value named after the product, holding the quoted executable path,
        /// starts the program at user logon.
        /// </summary>
        private const string kRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Resolved against the application base directory, so the working directory the program
        /// was started from does not matter.
        /// </summary>
        private readonly string _iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanneNex.ini");
        private IDictionary<string, IDictionary<string, string>> _iniValues;
        private EDServiceAdapter _edAdapter;
        private LocalServiceAdapter _localAdapter;
        private CALVELIAAdapterViewModel _viewModel;
        private MainWindow _mainWindow;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            _iniValues = IniFile.Read(_iniPath);
            var settings = new SettingsViewModel(_iniValues);
            // The dictionary instance read from disk is handed to the settings model, and it is
            // written back only when the model reports IsChanged.
            if (settings.IsChanged)
                IniFile.Write(_iniPath, _iniValues);

            _viewModel = new CALVELIAAdapterViewModel(Dispatcher);
            _mainWindow = new MainWindow(_viewModel);
            _mainWindow.Closing += MainWindow_Closing;
            // Each handler reads its own flag at the moment the event fires, so changing
            // NewMessageNotif or NewChatMessageNotif later takes effect without resubscribing.
            // Errors pass true here, but ShowTrayNotification still shows nothing while
            // IsTrayVisible is false.
            _viewModel.EDMessageReceived += (s, args) => Notify(_viewModel.NewMessageNotif, "Получено сообщение ЭД", args.Msg);
            _viewModel.ChatMessageReceived += (s, args) => Notify(_viewModel.NewChatMessageNotif, "Новое сообщение в чате",
                (args as ChatMessageEventArgs).ChatMsg.Message);
            _viewModel.ErrorMessageReceived += (s, args) => Notify(true, "Ошибка", args.Msg, true);

            AdapterCommands.SettingsCommand.Delegate(OnSettings);
            AdapterCommands.ClientInfoCommand.Delegate(OnClientInfo);
            AdapterCommands.AboutCommand.Delegate(OnAbout);
            AdapterCommands.TeamViewerCommand.Delegate(OnTeamViewer);
            // The log details command is enabled only while an event is selected in the log.
            AdapterCommands.LogInfoCommand.Delegate(OnLogInfo, p => _viewModel.LogViewModel.SelectedEvent != null);

            CreateAdapters(settings);
            _mainWindow.Show();

            // StartProcess runs after the adapters exist and the window is shown.
            if (settings.AutoStart)
                _viewModel.StartProcess();
        }

        /// <summary>
        /// Создать адаптеры по текущим настройкам и связать их с моделью представления
        /// </summary>
        private void CreateAdapters(SettingsViewModel settings)
        {
            // Both sections must be present in _iniValues, because the dictionary indexer throws
            // for a missing key.
            _edAdapter = new EDServiceAdapter() { ConfigParams = _iniValues["EDService"] };
            _localAdapter = new LocalServiceAdapter() { ConfigParams = _iniValues["LocalService"] };
            // The ED adapter fills four of the five adapter arguments, and the local adapter fills
            // the second.
            _viewModel.Initialize(_edAdapter, _localAdapter, _edAdapter, _edAdapter, _edAdapter);
            // Адаптер каталогов сообщает об ошибке событием, поэтому инициализируется после подписки
            _localAdapter.Initialize();

            // These flags are copied on every call, so after a settings change the rebuilt
            // adapters pick up the new tray and notification options.
            _viewModel.IsTrayVisible = settings.IsTrayVisible;
            _viewModel.HideToTray = settings.HideToTray;
            _viewModel.NewMessageNotif = settings.NewMessageNotif;
            _viewModel.NewChatMessageNotif = settings.NewChatMessageNotif;
        }

        private void ReleaseAdapters()
        {
            _viewModel.Release();
            _edAdapter.Release();
            _localAdapter.Release();
        }

        private bool Notify(bool enabled, string title, string text, bool isError = false)
        {
            if (enabled)
                _mainWindow.ShowTrayNotification(title, text, isError);
            return true;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // IsExiting is set only by the tray menu Exit. A plain window close with HideToTray on
            // is cancelled and the window is only hidden, so the adapters keep running.
            if (_viewModel.HideToTray && !_mainWindow.IsExiting)
            {
                e.Cancel = true;
                _mainWindow.HideToTray();
                return;
            }
            ReleaseAdapters();
            Shutdown();
        }

        #region Commands

        private void OnSettings(object param)
        {
            // Each inner dictionary is copied too, so a cancelled or unchanged dialog leaves
            // _iniValues untouched. A shallow copy would share the section dictionaries and let
            // edits leak through.
            var iniCopy = new Dictionary<string, IDictionary<string, string>>();
            foreach (var section in _iniValues)
                iniCopy[section.Key] = new Dictionary<string, string>(section.Value);

            var settings = new SettingsViewModel(iniCopy);
            // ShowDialog returns null or false when the dialog is closed without OK. Both cases,
            // and OK without changes, apply nothing.
            if (new SettingsView(settings) { Owner = _mainWindow }.ShowDialog() != true || !settings.IsChanged)
                return;

            _iniValues = iniCopy;
            IniFile.Write(_iniPath, _iniValues);
            SetAutoRun(settings.AutoRun);

            // The state is captured before ReleaseAdapters changes it. Only Started counts, so an
            // adapter still in Starting is not restarted.
            bool wasStarted = _edAdapter.State == ServiceStates.Started;
            ReleaseAdapters();
            CreateAdapters(settings);
            if (wasStarted)
                _viewModel.StartProcess();
        }

        /// <summary>
        /// Запуск программы при входе пользователя в систему
        /// </summary>
        private static void SetAutoRun(bool autoRun)
        {
            // The key is opened writable, or created when it does not exist yet.
            using (var key = Registry.CurrentUser.OpenSubKey(kRunKey, true) ?? Registry.CurrentUser.CreateSubKey(kRunKey))
            {
                if (autoRun)
                    key.SetValue(ApplicationInfo.ProductName, "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\"");
                else
                    key.DeleteValue(ApplicationInfo.ProductName, false);
            }
        }

        private void OnClientInfo(object param)
        {
            var client = _viewModel.CurrentClient;
            string computerCode;
            // The computer code is refreshed only when a client adapter exists and reports
            // success. Otherwise the client keeps its previous ComputerCode.
            if (_viewModel.ClientAdapter != null && _viewModel.ClientAdapter.GetComputerCode(out computerCode))
                client.ComputerCode = computerCode;
            new RegInfoView(new ClientInfoViewModel(client)) { Owner = _mainWindow }.ShowDialog();
        }

        private void OnAbout(object param)
        {
            MessageBox.Show(_mainWindow, string.Format("{0} {1}\r\n{2}\r\n{3}\r\n{4}", ApplicationInfo.Title, ApplicationInfo.ProductVersion,
                ApplicationInfo.Description, ApplicationInfo.CompanyName, ApplicationInfo.CopyrightHolder),
                ApplicationInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnTeamViewer(object param)
        {
            // The remote-access program is expected next to the executable, and the error box
            // shows the full path that was tried.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TeamViewerQS.exe");
            if (File.Exists(path))
                Process.Start(path);
            else
                MessageBox.Show(_mainWindow, string.Format("Не найдена программа удаленного доступа {0}", path),
                    "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void OnLogInfo(object param)
        {
            new LogEventInfoView(new LogEventInfoViewModel(_viewModel.LogViewModel.SelectedEvent)) { Owner = _mainWindow }.ShowDialog();
        }

        #endregion
    }
}
