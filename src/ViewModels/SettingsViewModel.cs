/*
 * Settings view model that reads values from a nested section-to-key dictionary of INI text,
 * exposes them as bindable properties, and writes each user change straight back into that same
 * dictionary. The constructor reads the keys one after another; when a key or section is missing
 * or a value cannot be parsed, it takes a default, usually stores that default in the dictionary,
 * and marks the settings as changed. Setters compare against the stored field, then update the
 * field and the dictionary entry, set the changed flag and raise notification. Three of the flags
 * report true only while the tray icon is visible, so they are re-announced whenever that flag
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace CALVELIA.LanneNex.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        #region Поля

        /// <summary>
        /// Held as passed, so every write made by the constructor or a setter lands in the caller's
        /// dictionary.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> _iniValues;
        /// <summary>
        /// Becomes true on any setter change, and also in the constructor whenever a default or
        /// corrected value has to be written into the dictionary.
        /// </summary>
        private bool _isChanged;

        private bool _autoRun;
        private bool _autoStart;
        private bool _hideToTray;
        private bool _newMessageNotif;
        private bool _useSSL;
        /// <summary>
        /// These two initializers are overwritten in every constructor path, either from the INI or
        /// with false in the fallback.
        /// </summary>
        private bool _isTrayVisible = true;
        private bool _newChatMessageNotif = true;

        private string _serverURL = ""; 
        /// <summary>
        /// Default 30; the constructor accepts only 20 to 120 from the INI.
        /// </summary>
        private uint _serviceCheckPeriod = 30; 

        private string _inputPath = "";
        private string _outputPath = "";
        /// <summary>
        /// Default 10; the constructor accepts only 5 to 120 from the INI.
        /// </summary>
        private uint _localCheckPeriod = 10; 
        

        #endregion

        #region Конструкторы

        /// <summary>
        /// Конструктор модели представления настроек
        /// </summary>
        /// <param name="iniValues">Значения, описанные в INI файле</param>
        public SettingsViewModel(IDictionary<string, IDictionary<string, string>> iniValues)
        {
            _iniValues = iniValues;
            
            //Автозапуск при загрузке OS
            string value = "";
            // A missing section or key throws KeyNotFoundException, and the catch treats it as
            // absent: the flag gets its default and the default is written back.
            try
            {
                value = _iniValues["Application"]["AutoRun"];
                // Only the exact string "0" means false; any other text, including "" or "false",
                // reads as true.
                if (value == "0")
                    _autoRun = false;
                else
                    _autoRun = true;
            }
            catch (Exception)
            {
                _autoRun = false;
                //Добавление значения в INI
                if (!_iniValues.ContainsKey("Application"))
                    _iniValues["Application"] = new Dictionary<string, string>();
                // Stored as the text "0", the same form the read above expects.
                _iniValues["Application"]["AutoRun"] = 0.ToString();
                _isChanged = true;
            }

            //Автостарт сервиса при запуске клиента
            try
            {
                value = _iniValues["Application"]["AutoStart"];
                if (value == "0")
                    _autoStart = false;
                else
                    _autoStart = true;
            }
            catch (Exception)
            {
                _autoStart = false;
                //Добавление значения в INI
                if (!_iniValues.ContainsKey("Application"))
                    _iniValues["Application"] = new Dictionary<string, string>();
                _iniValues["Application"]["AutoStart"] = 0.ToString();
                _isChanged = true;
            }

            //Показ иконки в трее
            try
            {
                value = _iniValues["Application"]["TrayVisible"];
                if (value == "0")
                    _isTrayVisible = false;
                else
                    _isTrayVisible = true;
            }
            catch (Exception)
            {
                // No section check is needed here, because the AutoRun block above has either
                // found the Application section or created it.
                _isTrayVisible = false;
                //Добавление значения в INI
                _iniValues["Application"]["TrayVisible"] = 0.ToString();
                _isChanged = true;
            }

            //Сворачивать окно в трей при закрытии
            try
            {
                value = _iniValues["Application"]["HideToTray"];
                if (value == "0")
                    _hideToTray = false;
                else
                    _hideToTray = true;
            }
            catch (Exception)
            {
                _hideToTray = false;
                //Добавление значения в INI
                if (!_iniValues.ContainsKey("Application"))
                    _iniValues["Application"] = new Dictionary<string, string>();
                _iniValues["Application"]["HideToTray"] = 0.ToString();
                _isChanged = true;
            }

            //Показывать оповещение при получении сообщения из ТС
            try
            {
                value = _iniValues["Application"]["NewMessageNotif"];
                if (value == "0")
                    _newMessageNotif = false;
                else
                    _newMessageNotif = true;
            }
            catch (Exception)
            {
                _newMessageNotif = false;
                //Добавление значения в INI
                if (!_iniValues.ContainsKey("Application"))
                    _iniValues["Application"] = new Dictionary<string, string>();
                _iniValues["Application"]["NewMessageNotif"] = 0.ToString();
                _isChanged = true;
            }

            //Показывать всплывающее уведомление при получении нового чат сообщения
            try
            {
                value = _iniValues["Application"]["NewChatMessageNotif"];
                if (value == "0")
                    _newChatMessageNotif = false;
                else
                    _newChatMessageNotif = true;
            }
            catch (Exception)
            {
                _newChatMessageNotif = false;
                //Добавление значения в INI
                if (!_iniValues.ContainsKey("Application"))
                    _iniValues["Application"] = new Dictionary<string, string>();
                _iniValues["Application"]["NewChatMessageNotif"] = 0.ToString();
                _isChanged = true;
            }

            //Настройки сервера
            try
            {
                _serverURL = _iniValues["EDService"]["ServiceURL"];
            }
            catch (Exception)
            {
                // Default used when the EDService section or its ServiceURL key is absent;
                // creating the section here is what lets the UseSSL and CheckPeriod fallbacks
                // below write into it.
                _serverURL = "eps.example/progs/";
                //Добавление значения в INI
                if (!_iniValues.ContainsKey("EDService"))
                    _iniValues["EDService"] = new Dictionary<string, string>();
                _iniValues["EDService"]["ServiceURL"] = _serverURL;
                _isChanged = true;
            }

            //SSL
            try
            {
                value = _iniValues["EDService"]["UseSSL"];
                if (value == "0")
                    _useSSL = false;
                else
                    _useSSL = true;
            }
            catch (Exception)
            {
                // Unlike the other flags, SSL defaults to on and is written as "1".
                _useSSL = true;
                //Добавление значения в INI
                _iniValues["EDService"]["UseSSL"] = 1.ToString();
                _isChanged = true;
            }

            //Период проверки сервера
            try
            {
                value = _iniValues["EDService"]["CheckPeriod"];
                // UInt32.Parse throws on non-numeric text and on negatives such as "-5", and both
                // cases land in the catch with the default 30.
                _serviceCheckPeriod = UInt32.Parse(value);
                // A parsed value outside 20 to 120 is reset and written back: "15" becomes 30,
                // while "60" stays as read.
                if (_serviceCheckPeriod < 20 || _serviceCheckPeriod > 120)
                {
                    _serviceCheckPeriod = 30;
                    _iniValues["EDService"]["CheckPeriod"] = _serviceCheckPeriod.ToString();
                    _isChanged = true;
                }
            }
            catch (Exception)
            {
                _serviceCheckPeriod = 30;
                //Добавление значения в INI 
                _iniValues["EDService"]["CheckPeriod"] = _serviceCheckPeriod.ToString();
                _isChanged = true;
            }

            //Каталог входящих ЭД
            try
            {
                _inputPath = _iniValues["LocalService"]["InputDir"];
            }
            catch (Exception)
            {
                // A missing input directory leaves an empty path and writes no key; only the
                // section is ensured, so LocalService exists for the CheckPeriod fallback and for
                // later setters.
                _inputPath = "";
                //Добавление раздела в INI
                if (!_iniValues.ContainsKey("LocalService"))
                    _iniValues["LocalService"] = new Dictionary<string, string>();
                _isChanged = true;
            }

            //Каталог исходящих ЭД
            try
            {
                _outputPath = _iniValues["LocalService"]["OutputDir"];
            }
            catch (Exception)
            {
                _outputPath = "";
            }

            //Период проверки каталогов
            try
            {
                value = _iniValues["LocalService"]["CheckPeriod"];
                _localCheckPeriod = UInt32.Parse(value);
                // Same reset rule with range 5 to 120 and default 10: "3" becomes 10, and "abc" or
                // "-1" reaches the catch.
                if (_localCheckPeriod < 5 || _localCheckPeriod > 120)
                {
                    _localCheckPeriod = 10;
                    _iniValues["LocalService"]["CheckPeriod"] = _localCheckPeriod.ToString();
                    _isChanged = true;
                }
            }
            catch (Exception)
            {
                _localCheckPeriod = 10;
                //Добавление значения в INI 
                _iniValues["LocalService"]["CheckPeriod"] = _localCheckPeriod.ToString();
                _isChanged = true;
            }
            
        }
        #endregion

        #region Свойства

        /// <summary>
        /// Изменены ли настройки пользователем
        /// </summary>
        public bool IsChanged
        {
            // Read-only, and nothing in this class clears it once it is set.
            get { return _isChanged; }
        }

        /// <summary>
        /// Автозапуск при загрузке OS
        /// </summary>
        public bool AutoRun
        {
            get
            {
                return _autoRun;
            }
            set
            {
                if (value != _autoRun)
                {
                    _autoRun = value;
                    _isChanged = true;
                    // Turning AutoRun on also switches the five other Application flags on through
                    // their setters, so each one writes its own key and raises its own
                    // notification; turning it off leaves them unchanged.
                    if (value)
                    {
                        _iniValues["Application"]["AutoRun"] = 1.ToString();
                        
                        AutoStart = value;
                        HideToTray = value;
                        NewMessageNotif = value;
                        NewChatMessageNotif = value;
                        // IsTrayVisible goes last; when its value changes, its setter re-announces
                        // HideToTray and both notification flags, whose getters depend on it.
                        IsTrayVisible = value;
                    }
                    else
                        _iniValues["Application"]["AutoRun"] = 0.ToString();
                    // Raised after the cascade, so listeners receive the dependent flags'
                    // notifications first.
                    RaisePropertyChanged(() => this.AutoRun);

                }
            }
        }

        /// <summary>
        /// Автостарт сервиса при запуске клиента
        /// </summary>
        public bool AutoStart
        {
            get
            {
                return _autoStart;
            }
            set
            {
                if (value != _autoStart)
                {
                    _autoStart = value;
                    _isChanged = true;
                    if (value)
                        _iniValues["Application"]["AutoStart"] = 1.ToString();
                    else
                        _iniValues["Application"]["AutoStart"] = 0.ToString();
                    RaisePropertyChanged(() => this.AutoStart);
                }
            }
        }

        /// <summary>
        /// Показ иконки в трее
        /// </summary>
        public bool IsTrayVisible
        {
            get
            {
                return _isTrayVisible;
            }
            set
            {
                if (value != _isTrayVisible)
                {
                    _isTrayVisible = value;
                    _isChanged = true;
                    if (value)
                        _iniValues["Application"]["TrayVisible"] = 1.ToString();
                    else
                        _iniValues["Application"]["TrayVisible"] = 0.ToString();

                    // The getters of these three properties AND their stored flag with
                    // _isTrayVisible, so their reported values change here even though their
                    // fields do not.
                    RaisePropertyChanged(() => this.IsTrayVisible);
                    RaisePropertyChanged(() => this.HideToTray);
                    RaisePropertyChanged(() => this.NewMessageNotif);
                    RaisePropertyChanged(() => this.NewChatMessageNotif);
                }
            }
        }

        /// <summary>
        /// Сворачивать окно в трей при закрытии
        /// </summary>
        public bool HideToTray
        {
            get
            {
                // Example: a stored true with the tray hidden reads as false, and the stored true
                // is reported again once the tray is shown.
                return (_hideToTray && _isTrayVisible);
            }
            set
            {
                // The test uses the stored flag, not the getter, so with the tray hidden and true
                // already stored, setting true does nothing and the getter still returns false.
                if (value != _hideToTray)
                {
                    _hideToTray = value;
                    _isChanged = true;
                    if (value)
                        _iniValues["Application"]["HideToTray"] = 1.ToString();
                    else
                        _iniValues["Application"]["HideToTray"] = 0.ToString();
                    RaisePropertyChanged(() => this.HideToTray);
                }
            }
        }

        /// <summary>
        /// Показывать оповещение при получении сообщения из ТС
        /// </summary>
        public bool NewMessageNotif
        {
            get
            {
                return (_newMessageNotif && _isTrayVisible);
            }
            set
            {
                // As with HideToTray, the change test uses the stored flag, which can differ from
                // what the getter reports.
                if (value != _newMessageNotif)
                {
                    _newMessageNotif = value;
                    _isChanged = true;
                    if (value)
                        _iniValues["Application"]["NewMessageNotif"] = 1.ToString();
                    else
                        _iniValues["Application"]["NewMessageNotif"] = 0.ToString();
                    RaisePropertyChanged(() => this.NewMessageNotif);

                }
            }
        }

        /// <summary>
        /// Показывать всплывающее уведомление при получении нового чат сообщения
        /// </summary>
        public bool NewChatMessageNotif
        {
            get
            {
                return (_newChatMessageNotif && _isTrayVisible);
            }
            set
            {
                // Same stored-flag comparison as the other tray-dependent notification flag.
                if (value != _newChatMessageNotif)
                {
                    _newChatMessageNotif = value;
                    _isChanged = true;
                    if (value)
                        _iniValues["Application"]["NewChatMessageNotif"] = 1.ToString();
                    else
                        _iniValues["Application"]["NewChatMessageNotif"] = 0.ToString();
                    RaisePropertyChanged(() => this.NewChatMessageNotif);

                }
            }
        }

        /// <summary>
        /// URL сервера
        /// </summary>
        public string ServerURL
        {
            get
            {
                return _serverURL;
            }
            set
            {
                if (value != _serverURL)
                {
                    _serverURL = value;
                    _isChanged = true;
                    // Setters index sections directly; the constructor ensures that Application,
                    // EDService and LocalService all exist before any setter can run.
                    _iniValues["EDService"]["ServiceURL"] = value;
                    RaisePropertyChanged(() => this.ServerURL);
                }
            }
        }

        /// <summary>
        /// Использовать протокол https
        /// </summary>
        public bool UseSSL
        {
            get
            {
                return _useSSL;
            }
            set
            {
                if (value != _useSSL)
                {
                    _useSSL = value;
                    _isChanged = true;
                    if (value)
                        _iniValues["EDService"]["UseSSL"] = 1.ToString();
                    else
                        _iniValues["EDService"]["UseSSL"] = 0.ToString();
                    RaisePropertyChanged(() => this.UseSSL);
                }
            }
        }

        /// <summary>
        /// Период проверки сервера
        /// </summary>
        public uint ServiceCheckPeriod
        {
            get
            {
                return _serviceCheckPeriod;
            }
            set
            {
                if (value != _serviceCheckPeriod)
                {
                    _serviceCheckPeriod = value;
                    _isChanged = true;
                    // Unlike the constructor, this applies no 20 to 120 range, so any uint is
                    // stored and written as given.
                    _iniValues["EDService"]["CheckPeriod"] = value.ToString();
                    RaisePropertyChanged(() => this.ServiceCheckPeriod);
                }
            }
        }

        /// <summary>
        /// Каталог входящих ЭД
        /// </summary>
        public string InputPath
        {
            get
            {
                return _inputPath;
            }
            set
            {
                if (value != _inputPath)
                {
                    _inputPath = value;
                    _isChanged = true;
                    // Written without a check on the path; an empty string is stored as an empty
                    // value.
                    _iniValues["LocalService"]["InputDir"] = value;
                    RaisePropertyChanged(() => this.InputPath);
                }
            }
        }

        
        /// <summary>
        /// Каталог исходящих ЭД
        /// </summary>
        public string OutputPath
        {
            get
            {
                return _outputPath;
            }
            set
            {
                if (value != _outputPath)
                {
                    _outputPath = value;
                    _isChanged = true;
                    _iniValues["LocalService"]["OutputDir"] = value;
                    RaisePropertyChanged(() => this.OutputPath);
                }
            }
        }
        
        /// <summary>
        /// Период проверки каталогов
        /// </summary>
        public uint LocalCheckPeriod
        {
            get
            {
                return _localCheckPeriod;
            }
            set
            {
                if (value != _localCheckPeriod)
                {
                    _localCheckPeriod = value;
                    _isChanged = true;
                    // Unlike the constructor, this applies no 5 to 120 range, so the value is
                    // written as given.
                    _iniValues["LocalService"]["CheckPeriod"] = value.ToString();
                    RaisePropertyChanged(() => this.LocalCheckPeriod);
                }
            }
        }
        #endregion
    }
}
