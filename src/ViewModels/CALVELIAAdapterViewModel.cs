/*
 * Sits between an input and an output message adapter and relays ED messages from each one to the
 * other. It sends the adapters' events on to the log, chat and sessions view models and to its own
 * public events. The constructor builds the sessions view model, selects the log view and binds
 * the start and stop commands. Initialize must run next to supply the adapters and subscribe
 * OnMessageReceived to each one that is non-null, and Release stops and unsubscribes them. Every
 * view-model update and public event raised from an adapter callback is queued through the window
 * dispatcher with BeginInvoke, so it runs later on that dispatcher rather than inside the
 * callback.
 */
using System;
using System.Windows;
using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.ServiceModel;
using System.Windows.Threading;
using NLog;
using System.Windows.Media.Animation;

namespace CALVELIA.LanneNex.ViewModels
{
    /// <summary>
    /// View model for the adapter window, holding the adapters together with the log, chat and
    /// sessions child view models, the tab selection and the tray state.
    /// </summary>
    public class CALVELIAAdapterViewModel : BaseViewModel
    {
        private IESADMessageService _inputAdapter;
        private IESADMessageService _outputAdapter;
        private IESADClientService _clientAdapter;
        /// <summary>
        /// Dispatcher of the owning window; every update that OnMessageReceived queues and every
        /// event raised by RaiseEventHandler go through it.
        /// </summary>
        private Dispatcher _windowDispatcher;
        private AdapterLogViewModel _logViewModel = new AdapterLogViewModel();
        private AdapterChatViewModel _chatViewModel = new AdapterChatViewModel();
        private AdapterSessionsViewModel _sessionsViewModel;
        /// <summary>
        /// Starts at -1 so that the constructor's assignment of 0 differs from it and really
        /// selects the log view.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// The child view model currently marked active; it stays null until a selection is made,
        /// and it is set back to null for a moment while the window is restored.
        /// </summary>
        private ActivableViewModel _selectedViewModel = null;
        private ClientInfo _currentClient = new ClientInfo();
        private bool _isMinimized = false;
        private bool _isTrayVisible = true;
        private bool _hideToTray = false;
        /// <summary>
        /// Controls whether an ED message relayed from the input adapter makes the tray icon
        /// refresh; a chat message refreshes it by default (see the next field).
        /// </summary>
        private bool _newMessageNotif = false;
        private bool _newChatMessageNotif = true;
        private string _trayToolTipText = string.Empty;

        /// <summary>
        /// Обработчик события, вызываемый по событию приема сообщения ЭД
        /// </summary>
        public event ServiceEventHandler EDMessageReceived;
        /// <summary>
        /// Обработчик события, вызываемый по событию отправки сообщения ЭД
        /// </summary>
        public event ServiceEventHandler EDMessageSent;
        /// <summary>
        /// Обработчик события, вызываемый по событию приема сообщения в ЧАТ
        /// </summary>
        public event ServiceEventHandler ChatMessageReceived;
        /// <summary>
        /// Обработчик события, вызываемый по событию ошибки
        /// </summary>
        public event ServiceEventHandler ErrorMessageReceived;
        /// <summary>
        /// Конструктор обертки адаптера
        /// </summary>
        public CALVELIAAdapterViewModel(Dispatcher windowDispatcher)
        {
            // Must be stored before the sessions view model is created, because that view model
            // receives the same dispatcher.
            _windowDispatcher = windowDispatcher;

            _sessionsViewModel = new AdapterSessionsViewModel(_windowDispatcher);
            
            // Because the field starts at -1, this assignment passes the change check, makes the
            // log view the selected view model and marks it active.
            this.SelectedIndex = 0;

            // Until Initialize assigns the input adapter, CanStart and CanStop both return false,
            // so the commands stay disabled.
            AdapterCommands.StartProcessCommand.Delegate(OnStart, CanStart);
            AdapterCommands.StopProcessCommand.Delegate(OnStop, CanStop);
        }

        /// <summary>
        /// Входной адаптер
        /// </summary>
        public IESADMessageService InputAdapter
        {
            get
            {
                return _inputAdapter;
            }
        }

        /// <summary>
        /// Выходной адаптер
        /// </summary>
        public IESADMessageService OutputAdapter
        {
            get
            {
                return _outputAdapter;
            }
        }

        /// <summary>
        /// Клиентский адаптер или null
        /// </summary>
        public IESADClientService ClientAdapter
        {
            get
            {
                return _clientAdapter;
            }
        }

        public AdapterLogViewModel LogViewModel
        {
            get
            {
                return _logViewModel;
            }
        }

        public AdapterChatViewModel ChatViewModel
        {
            get
            {
                return _chatViewModel;
            }
        }

        public AdapterSessionsViewModel SessionsViewModel
        {
            get
            {
                return _sessionsViewModel;
            }
        }

        /// <summary>
        /// Index 0 selects the log view and 1 selects the chat view; any other value is still
        /// stored and notified but leaves SelectedViewModel as it was.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return _selectedIndex;
            }
            set
            {
                if (value != _selectedIndex)
                {
                    if (value == 0)
                    {
                        this.SelectedViewModel = this.LogViewModel;
                    }
                    else if (value == 1)
                    {
                        this.SelectedViewModel = this.ChatViewModel;
                    }

                    _selectedIndex = value;

                    this.RaisePropertyChanged(() => this.SelectedIndex);
                }
            }
        }

        /// <summary>
        /// On change, the previous view model is deactivated before the new one is activated, so at
        /// most one child is active at a time through this setter.
        /// </summary>
        public ActivableViewModel SelectedViewModel
        {
            get
            {
                return _selectedViewModel;
            }
            private set
            {
                if (value != _selectedViewModel)
                {
                    if (_selectedViewModel != null)
                    {
                        _selectedViewModel.IsActive = false;
                    }

                    _selectedViewModel = value;

                    if (_selectedViewModel != null)
                    {
                        _selectedViewModel.IsActive = true;
                    }
                    // LogoIconSource returns this view model itself, so its value never changes;
                    // raising the notification only makes bindings read it again and re-evaluate
                    // the icon.
                    this.RaisePropertyChanged(() => this.LogoIconSource);
                    this.RaisePropertyChanged(() => this.SelectedViewModel);
                }
            }
        }

        public ClientInfo CurrentClient
        { 
            get
            {
                return _currentClient;
            }
            set
            {
                if (value != _currentClient)
                {
                    _currentClient = value;
                    this.RaisePropertyChanged(() => CurrentClient);
                }
            }
        }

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
                    RaisePropertyChanged(() => IsTrayVisible);
                }
            }
        }

        /// <summary>
        /// While minimized, the selected child is marked inactive. Restoring resets the tray
        /// tooltip, which clears any error text added on a fault, and re-selects the current view.
        /// </summary>
        public bool IsMinimized
        {
            get
            {
                return _isMinimized;
            }
            set
            {
                if (value != _isMinimized)
                {
                    _isMinimized = value;
                    RaisePropertyChanged(() => IsMinimized);
                    if (this.SelectedViewModel != null)
                    {
                        this.SelectedViewModel.IsActive = !value;
                    }
                    if (!_isMinimized)
                    {
                        this.TrayToolTipText = "Взаимодействие с сервисом ЭД";
                        ActivableViewModel newViewModel = _selectedViewModel;
                        // Assigning null and then the old value passes the inequality check twice,
                        // so the view is deactivated, reactivated and notified again after the
                        // restore.
                        SelectedViewModel = null;
                        SelectedViewModel = newViewModel;
                    }
                }
            }
        }

        public bool HideToTray
        {
            get
            {
                return _hideToTray;
            }
            set
            {
                if (value != _hideToTray)
                {
                    _hideToTray = value;
                    RaisePropertyChanged(() => HideToTray);
                }
            }
        }

        public bool NewMessageNotif
        {
            get
            {
                return _newMessageNotif;
            }
            set
            {
                if (value != _newMessageNotif)
                {
                    _newMessageNotif = value;
                    RaisePropertyChanged(() => NewMessageNotif);
                }
            }
        }

        public bool NewChatMessageNotif
        {
            get
            {
                return _newChatMessageNotif;
            }
            set
            {
                if (value != _newChatMessageNotif)
                {
                    _newChatMessageNotif = value;
                    RaisePropertyChanged(() => NewChatMessageNotif);
                }
            }
        }

        public string TrayToolTipText
        {
            get
            {
                return _trayToolTipText;
            }
            set
            {
                if (value != _trayToolTipText)
                {
                    _trayToolTipText = value;
                    RaisePropertyChanged(() => TrayToolTipText);
                }
            }
        }

        public object LogoIconSource
        {
            get
            {
                return this;
            }
        }

        #region Service methods

        /// <summary>
        /// Инициализация адаптера
        /// </summary>
        /// <param name="inputAdapter">Входной адаптер</param>
        /// <param name="outputAdapter">Выходной адаптер</param>
        public void Initialize(IESADMessageService inputAdapter, IESADMessageService outputAdapter, IESADChatService chatAdapter, 
            IESADSessionService sessionAdapter, IESADClientService clientAdapter)
        {
            // Without both message adapters, Initialize returns quietly and keeps whatever
            // adapters were assigned before; the chat, session and client adapters may be null.
            if (inputAdapter == null || outputAdapter == null)
            {
                return;
            }
            _inputAdapter = inputAdapter;
            _outputAdapter = outputAdapter;
            _clientAdapter = clientAdapter;

            _chatViewModel.ChatAdapter = chatAdapter;
            _sessionsViewModel.SessionAdapter = sessionAdapter;

            // Removing the handler before adding it means that calling Initialize again with the
            // same adapter objects still leaves one subscription each.
            _inputAdapter.ServiceEventCaused -= OnMessageReceived;
            _inputAdapter.ServiceEventCaused += OnMessageReceived;
            _outputAdapter.ServiceEventCaused -= OnMessageReceived;
            _outputAdapter.ServiceEventCaused += OnMessageReceived;

            if (_clientAdapter != null)
            {
                _clientAdapter.ServiceEventCaused -= OnMessageReceived;
                _clientAdapter.ServiceEventCaused += OnMessageReceived;
            }

            if (_chatViewModel.ChatAdapter != null)
            {
                _chatViewModel.ChatAdapter.ServiceEventCaused -= OnMessageReceived;
                _chatViewModel.ChatAdapter.ServiceEventCaused += OnMessageReceived;
            }

            if (_sessionsViewModel.SessionAdapter != null)
            {
                _sessionsViewModel.SessionAdapter.ServiceEventCaused -= OnMessageReceived;
                _sessionsViewModel.SessionAdapter.ServiceEventCaused += OnMessageReceived;
            }

            // The log-to-chat command is bound only here, because it needs the chat adapter that
            // Initialize has just assigned.
            AdapterCommands.LogToChatCommand.Delegate(OnLogToChat, CanLogToChat);
        }
        
        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Release()
        {
            // The adapters are stopped before they are unsubscribed and cleared. Every step checks
            // for null, so Release also runs when Initialize never assigned anything.
            this.StopProcess();

            if (_inputAdapter != null)
            {
                _inputAdapter.ServiceEventCaused -= OnMessageReceived;
            }
            if (_outputAdapter != null)
            {
                _outputAdapter.ServiceEventCaused -= OnMessageReceived;
            }
            if (_clientAdapter != null)
            {
                _clientAdapter.ServiceEventCaused -= OnMessageReceived;
            }

            if (_chatViewModel != null && _chatViewModel.ChatAdapter != null)
            {
                _chatViewModel.ChatAdapter.ServiceEventCaused -= OnMessageReceived;
            }

            if (_sessionsViewModel != null && _sessionsViewModel.SessionAdapter != null)
            {
                _sessionsViewModel.SessionAdapter.ServiceEventCaused -= OnMessageReceived;
            }

            // After these references are cleared, CanStart, CanStop and CanLogToChat all return
            // false until Initialize is called again.
            _chatViewModel.ChatAdapter = null;
            _sessionsViewModel.SessionAdapter = null;
            _inputAdapter = null;
            _outputAdapter = null;
            _clientAdapter = null;
        }

        /// <summary>
        /// Остановка взаимедействия
        /// </summary>
        public void StopProcess()
        {
            if (_inputAdapter != null)
            {
                _inputAdapter.Stop();
            }
            if (_outputAdapter != null)
            {
                _outputAdapter.Stop();
            }
        }

        /// <summary>
        /// Запуск взаимодействия
        /// </summary>
        public bool StartProcess()
        {
            // Requires Initialize to have assigned both adapters. The output adapter starts first;
            // if the input adapter then fails to start, StopProcess stops both, so a failed start
            // does not leave the output running.
            if (!_outputAdapter.Start())
            {
                return false;
            }
            if (!_inputAdapter.Start())
            {
                this.StopProcess();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Invokes the handler snapshot it is given later, on the dispatcher; subscribers added
        /// after this call are not notified of that event.
        /// </summary>
        private void RaiseEventHandler(ServiceEventHandler handler, IESADService sender, AdapterEventArgs eventArgs)
        {
            if (handler != null)
            {
                _windowDispatcher.BeginInvoke(new Action(() =>
                {
                    handler(sender, eventArgs);
                }));
            }
        }

        /// <summary>
        /// Shared handler for every subscribed adapter, branching on which adapter sent the event.
        /// Events from any other sender fall through and return true without handling. For ED
        /// messages the return value is the send result, or false if the header is null.
        /// </summary>
        private bool OnMessageReceived(IESADService sender, AdapterEventArgs eventArgs)
        {
            if (sender == _inputAdapter)
            {
                if (eventArgs is EDMessageEventArgs)
                {
                    EDMessageEventArgs args = eventArgs as EDMessageEventArgs;

                    if (args.Header == null)
                    {
                        return false;
                    }

                    // Only orders 1 and 4 are relayed. For example, order 4 is sent to the output
                    // adapter and then logged, while order 2 returns true without being sent,
                    // logged or reported.
                    if (args.Header.Order != 4 && args.Header.Order != 1)
                        return true;

                    bool result = _outputAdapter.SendMessage(args);
                    // Cleared after sending, because the same args object is then queued to the
                    // log and the public event and passed to the sessions view model.
                    args.MessageBody = null; // MessageBody - не нужно хранить; может быть очень большим.
                    if (result)
                    {
                        // Добавление в журнал работы.
                        _windowDispatcher.BeginInvoke(new Action<AdapterEventArgs>(_logViewModel.OnMessageReceived),
                            eventArgs);
                        // Индикатор в системном трее.
                        if (NewMessageNotif)
                        {
                            _windowDispatcher.BeginInvoke(new Action(() =>
                                {
                                    RaisePropertyChanged(() => LogoIconSource);
                                }));
                        }
                        // EDMessageReceived is raised only when the output adapter accepted the
                        // message.
                        RaiseEventHandler(this.EDMessageReceived, sender, eventArgs);

                        // Добавление сообщения в "Контроль обмена".
                        _sessionsViewModel.OnMessageReceived(args);
                    }
                    return result;
                }
                else if (eventArgs is ChatMessageEventArgs)
                {
                    // Chat messages that arrive through the input adapter are queued to the chat
                    // view; the tray icon refreshes only if NewChatMessageNotif is set.
                    _windowDispatcher.BeginInvoke(new Action<ChatMessageEventArgs>(_chatViewModel.OnMessageReceived), 
                        eventArgs as ChatMessageEventArgs);
                    if (NewChatMessageNotif)
                    {
                        _windowDispatcher.BeginInvoke(new Action(() =>
                            {
                                RaisePropertyChanged(() => LogoIconSource);
                            }));
                    }
                    RaiseEventHandler(this.ChatMessageReceived, sender, eventArgs);
                }

                else if (eventArgs is ClientInfoEventArgs)
                {
                    // The cast is done inside the queued action, on the dispatcher; it updates the
                    // current client and resets the tooltip text.
                    _windowDispatcher.BeginInvoke(new Action(() =>
                        {
                            this.CurrentClient = (eventArgs as ClientInfoEventArgs).ClientInfo;
                            this.TrayToolTipText = "Взаимодействие с сервисом ЭД";
                        }));
                }
                else
                {
                    // Any other event type from the input adapter is logged. Fault events also
                    // refresh the icon, add the error text to the tooltip while minimized, and
                    // raise ErrorMessageReceived.
                    _windowDispatcher.BeginInvoke(new Action<AdapterEventArgs>(_logViewModel.OnMessageReceived), eventArgs);
                    if (eventArgs is FaultMessageEventArgs)
                    {
                        _windowDispatcher.BeginInvoke(new Action(() =>
                            {
                                RaisePropertyChanged(() => this.LogoIconSource);
                                if (IsMinimized)
                                {
                                    // This error text stays in the tooltip until a restore from
                                    // minimized or a client-info event resets it.
                                    this.TrayToolTipText = string.Format("Взаимодействие с сервисом ЭД\r\nОшибка: {0}", eventArgs.Msg);
                                }
                            }));
                        RaiseEventHandler(this.ErrorMessageReceived, sender, eventArgs);
                    }
                }
            }
            else if (sender == _outputAdapter)
            {
                if (eventArgs is EDMessageEventArgs)
                {
                    EDMessageEventArgs args = eventArgs as EDMessageEventArgs;

                    if (args.Header == null)
                    {
                        return false;
                    }

                    // Messages from the output adapter are relayed to the input adapter whatever
                    // their header order is, unlike the order filter in the input branch.
                    bool result = _inputAdapter.SendMessage(args);
                    args.MessageBody = null; // MessageBody - не нужно хранить; может быть очень большим.
                    if (result)
                    {
                        // Добавление в журнал работы.
                        _windowDispatcher.BeginInvoke(new Action<AdapterEventArgs>(_logViewModel.OnMessageReceived), eventArgs);
                        RaiseEventHandler(this.EDMessageSent, sender, eventArgs);
                    }
                    return result;
                }
                else
                {
                    // Non-ED events from the output adapter, faults included, are only logged;
                    // they do not change the tooltip or raise ErrorMessageReceived.
                    _windowDispatcher.BeginInvoke(new Action<AdapterEventArgs>(_logViewModel.OnMessageReceived), eventArgs);
                }
            }
            return true;
        }

        #endregion ServiceBehaviors

        #region Commands Methods

        private void OnStart(object param)
        {
            this.StartProcess();
        }

        /// <summary>
        /// Only the input adapter's state is checked: starting is allowed while it is Initialized
        /// or NotInitialized, not while it is Started or in any other state.
        /// </summary>
        private bool CanStart(object param)
        {
            return (_inputAdapter != null && (_inputAdapter.State == ServiceStates.Initialized
                || _inputAdapter.State == ServiceStates.NotInitialized));
        }

        private void OnStop(object param)
        {
            StopProcess();
        }

        private bool CanStop(object param)
        {
            // Stopping is offered only while the input adapter reports Started.
            return _inputAdapter != null && _inputAdapter.State == ServiceStates.Started;
        }

        /// <summary>
        /// Repeats the checks of CanLogToChat and does nothing when they fail. After posting the
        /// selected log event to chat, it switches to the chat view (index 1).
        /// </summary>
        private void OnLogToChat(object param)
        {
            if (param == null || _chatViewModel == null || _chatViewModel.ChatAdapter == null
                || _chatViewModel.ChatAdapter.State != ServiceStates.Started)
            {
                return;
            }
            AdapterLogViewModel log = param as AdapterLogViewModel;
            if (log != null && log.SelectedEvent != null)
            {
                _chatViewModel.LogToChat(log.SelectedEvent);
                this.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Enabled only when the chat adapter is Started and the parameter is a log view model that
        /// has a selected event.
        /// </summary>
        private bool CanLogToChat(object param)
        {
            if (param == null || _chatViewModel == null || _chatViewModel.ChatAdapter == null
                || _chatViewModel.ChatAdapter.State != ServiceStates.Started)
            {
                return false;
            }
            AdapterLogViewModel log = param as AdapterLogViewModel;
            if (log == null || log.SelectedEvent == null)
            {
                return false;
            }
            return true;
        }

        #endregion Commands
    }

}
