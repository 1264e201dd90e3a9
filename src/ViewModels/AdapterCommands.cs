/*
 * Declares the application's commands as static, shared instances, each with a name, a group
 * number, display text, a tooltip and optionally an icon key. The commands start with no handler.
 * View models attach handlers with Delegate, so one instance serves every menu item or button
 * bound to it, and the most recent registration wins. Two placeholder properties serve menu
 * separators and checkable entries.
 */
namespace CALVELIA.LanneNex.ViewModels
{
    public static class AdapterCommands
    {
        /// <summary>
        /// These group numbers are stored in each command's CommandGroup. The uint base type lets
        /// them be cast straight into the constructors' uint parameter.
        /// </summary>
        public enum CommandGroups : uint
        {
            /// <summary>
            /// Numbering starts at 1, so LogCommands is 2 and ChatCommands is 3. Group 0 is left as
            /// the constructors' default.
            /// </summary>
            AppCommands = 1,
            LogCommands,
            ChatCommands
        }

        #region Фиктивная команда для разделителей
        /// <summary>
        /// Фиктивная команда
        /// </summary>
        public static CheckableDelegateCommand CheckableCommand
        {
            get
            {
                // A new instance is built on every read, with an empty name and text and group 0.
                // State such as IsChecked set on one read is therefore not seen by the next.
                return new CheckableDelegateCommand("", 0, "", "");
            }
        }

        /// <summary>
        /// Фиктивная команда
        /// </summary>
        public static CheckableDelegateCommand SeparatorCommand
        {
            get
            {
                // Always null, so a consumer receives no command object here.
                return null;
            }
        }

        #endregion

        #region Команды по работе с адаптером, которые связаны с пунктами меню и кнопками
        /// <summary>
        /// Initialised once when the class is first used. The property below returns this same
        /// instance every time, so a handler delegated to it is seen by all bindings.
        /// </summary>
        private static TextDelegateCommand _startProcessCommand
            = new TextDelegateCommand("StartProcess", (uint)CommandGroups.AppCommands,
                "Запустить", "Запустить процесс обмена");
        public static TextDelegateCommand StartProcessCommand
        {
            get
            {
                return _startProcessCommand;
            }
        }

        private static TextDelegateCommand _stopProcessCommand
            = new TextDelegateCommand("StopProcess", (uint)CommandGroups.AppCommands,
                "Остановить", "Остановить процесс обмена");
        public static TextDelegateCommand StopProcessCommand
        {
            get
            {
                return _stopProcessCommand;
            }
        }

        private static TextDelegateCommand _settingsCommand
            = new TextDelegateCommand("Settings", (uint)CommandGroups.AppCommands,
                "Настройки", "Открыть диалог с настройками");
        public static TextDelegateCommand SettingsCommand
        {
            get
            {
                return _settingsCommand;
            }
        }

        /// <summary>
        /// The fifth argument is the icon key that CommandIcon returns while the command is
        /// enabled. No gray key is given, so a disabled command reports an empty icon name.
        /// </summary>
        private static TextDelegateCommand _setCatalogCommand
            = new TextDelegateCommand("SetCatalog", (uint)CommandGroups.AppCommands,
                "Выбрать каталог", "Выбрать каталог", "FolderOpen");
        public static TextDelegateCommand SetCatalogCommand
        {
            get
            {
                return _setCatalogCommand;
            }
        }

        private static TextDelegateCommand _closeCommand
            = new TextDelegateCommand("Close", (uint)CommandGroups.AppCommands,
                "Закрыть", "Закрыть диалог");
        public static TextDelegateCommand CloseCommand
        {
            get
            {
                return _closeCommand;
            }
        }

        private static TextDelegateCommand _clientInfoCommand
            = new TextDelegateCommand("ClientInfo", (uint)CommandGroups.AppCommands,
                "Данные регистрации", "Информация о регистрации клиентского места");
        public static TextDelegateCommand ClientInfoCommand
        {
            get
            {
                return _clientInfoCommand;
            }
        }

        private static TextDelegateCommand _aboutCommand
            = new TextDelegateCommand("About", (uint)CommandGroups.AppCommands,
                "О программе...", "Информация о программе");
        public static TextDelegateCommand AboutCommand
        {
            get
            {
                return _aboutCommand;
            }
        }

        /// <summary>
        /// Passes an empty icon key explicitly, which is the same as leaving it out.
        /// </summary>
        private static TextDelegateCommand _teamViewerCommand
            = new TextDelegateCommand("TeamViewer", (uint)CommandGroups.AppCommands,
                "Удаленный доступ", "Предоставить удаленный доступ", "");
        public static TextDelegateCommand TeamViewerCommand
        {
            get
            {
                return _teamViewerCommand;
            }
        }

        /// <summary>
        /// The log commands share group 2 and each one names an icon key.
        /// </summary>
        private static TextDelegateCommand _clearLogCommand
            = new TextDelegateCommand("ClearLog", (uint)CommandGroups.LogCommands,
                "Очистить", "Очистить журнал", "ClearListIcon");
        public static TextDelegateCommand ClearLogCommand
        {
            get
            {
                return _clearLogCommand;
            }
        }

        private static TextDelegateCommand _logCopyCommand
            = new TextDelegateCommand("LogCopy", (uint)CommandGroups.LogCommands,
                "Копировать", "Копировать выделенную запись лога в буфер обмена", "CopyIcon");
        public static TextDelegateCommand LogCopyCommand
        {
            get
            {
                return _logCopyCommand;
            }
        }

        private static TextDelegateCommand _logSaveCommand
            = new TextDelegateCommand("LogSave", (uint)CommandGroups.LogCommands,
                "Сохранить", "Сохранить записи лога в файл", "FileSaveIcon");
        public static TextDelegateCommand LogSaveCommand
        {
            get
            {
                return _logSaveCommand;
            }
        }

        /// <summary>
        /// Uses the same icon key as SendChatCommand.
        /// </summary>
        private static TextDelegateCommand _logToChatCommand
            = new TextDelegateCommand("LogToChat", (uint)CommandGroups.LogCommands,
                "В чат", "Добавить выделенную запись в сообщение чата", "MailSentIcon");
        public static TextDelegateCommand LogToChatCommand
        {
            get
            {
                return _logToChatCommand;
            }
        }

        private static TextDelegateCommand _logInfoCommand
            = new TextDelegateCommand("LogInfo", (uint)CommandGroups.LogCommands,
                "Подробно", "Показать подробную информацию о записи", "InfoIcon");
        public static TextDelegateCommand LogInfoCommand
        {
            get
            {
                return _logInfoCommand;
            }
        }

        /// <summary>
        /// The chat view model's constructor delegates OnSend and CanSend to this instance.
        /// </summary>
        private static TextDelegateCommand _sendChatCommand
            = new TextDelegateCommand("SendChat", (uint)CommandGroups.ChatCommands,
                "Отправить", "Отправить сообщение", "MailSentIcon");
        public static TextDelegateCommand SendChatCommand
        {
            get
            {
                return _sendChatCommand;
            }
        }
        #endregion
    }
}
