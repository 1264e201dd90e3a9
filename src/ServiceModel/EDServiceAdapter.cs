/*
 * Wraps the EDServiceProxy.Inst singleton as a stateful message service. Initialize opens a
 * connection and keeps its handle, Start arms a timer that polls for incoming messages, and Stop
 * and Release undo these steps in reverse order. Each blocking call waits on a proxy task for at
 * most kWaitTimeout and unwraps the first inner exception of an AggregateException. Failures are
 * raised as FaultMessageEventArgs through ServiceEventCaused instead of being thrown. Every proxy
 * call that passes _proxyHandle runs under _syncObj, so a send and a poll never use the handle at
 * the same time. Settings come from a string dictionary applied by SetConfigParams, and Release
 * applies it again so the adapter can be initialized a second time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using System.Xml.Serialization;

using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.Helpers;
using System.Threading;

namespace CALVELIA.LanneNex.ServiceModel
{
    #region

    /// <summary>
    /// Immutable pair returned by the proxy's send task; SendMessage copies both values back onto
    /// the caller's header once the send completes within the timeout.
    /// </summary>
    internal sealed class SendMsgResult
    {
        public int HistoryId { get; private set; }
        public string SessionId { get; private set; }

        public SendMsgResult(int historyId, string sessionId)
        {
            this.HistoryId = historyId;
            this.SessionId = sessionId;
        }
    }

    #endregion

    /// <summary>
    /// State moves NotInitialized -&gt; Initialized (Initialize) -&gt; Started
    /// (StartCheckServiceTimer) -&gt; Stopping -&gt; Initialized (StopCheckServiceTimer) -&gt;
    /// NotInitialized (Release). Whether a public method acts, warns or refuses depends on _state.
    /// </summary>
    public class EDServiceAdapter : IESADMessageService, IESADService, IESADClientService, IESADChatService, IESADSessionService
    {
        #region Fields        
        /// <summary>
        /// Default service address. It is replaced only when the config dictionary has a non-null
        /// "ServiceURL". It is passed to the proxy on Initialize and on every client-info request.
        /// </summary>
        private string _serverURL = "eps.example/progs/";
        /// <summary>
        /// Период опроса сервиса в секундах
        /// </summary>
        private uint _checkPeriod = 30;
        /// <summary>
        /// Режим работы с сервисом
        /// </summary>
        private bool _useSSL = false;

        /// <summary>
        /// Состояние
        /// </summary>
        private ServiceStates _state = ServiceStates.NotInitialized;
        /// <summary>
        /// Таймер опроса нвоых сообщений
        /// </summary>
        private System.Threading.Timer _checkServiceTimer;
        /// <summary>
        /// Хэндл открытого подключения к сервису
        /// </summary>
        private IntPtr _proxyHandle = System.IntPtr.Zero;
        /// <summary>
        /// Признак неудачного вызова сервиса
        /// </summary>
        private bool _isConnectionError = false;

        /// <summary>
        /// Параметры инициализации адаптера
        /// </summary>
        private IDictionary<String, String> _configParams = new Dictionary<String, String>();

        /// <summary>
        /// One logger shared by all instances; every public method logs through it as well as
        /// raising events.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 1 * 60 * 1000 = 60000 ms. Each blocking proxy call waits this long, and a timeout is
        /// turned into an exception with code -1 that the caller's catch blocks report like any
        /// other service failure.
        /// </summary>
        private const int kWaitTimeout = 1 * 60 * 1000;// в мсек

        /// <summary>
        /// Guards _proxyHandle and the state checks around proxy calls. The poll takes it once per
        /// proxy call rather than for the whole poll, so a SendMessage can run between two body
        /// fetches.
        /// </summary>
        private object _syncObj = new object(); 
        #endregion

        #region Properties
        /// <summary>
        /// Адрес сервиса ЭД
        /// </summary>
        public string ServerURL
        {
            get { return _serverURL; }
        }

        /// <summary>
        /// Режим работы с сервисом
        /// </summary>
        public bool UseSSL
        {
            get { return _useSSL; }
        }

        /// <summary>
        /// Период опроса сервиса в секундах
        /// </summary>
        public UInt32 CheckPeriod
        {
            get { return _checkPeriod; }
        }

        /// <summary>
        /// Состояние
        /// </summary>
        public ServiceStates State
        {
            get { return _state; }
        }
        
        /// <summary>
        /// Параметры инициализации
        /// </summary>
        public IDictionary<string, string> ConfigParams
        {
            get { return _configParams; }
            // Assigning runs the parsing in SetConfigParams. Assigning the dictionary that is
            // already stored parses nothing, so in-place edits take effect only after a different
            // dictionary is assigned or Release runs.
            set { SetConfigParams(value); }
        }

        #endregion

        #region Events

        /// <summary>
        /// Handlers return bool. For incoming documents, the poll uses that value to pick a
        /// positive or a negative ticket. Several methods refuse to work, or report only to the
        /// log, when nobody has subscribed.
        /// </summary>
        public event ServiceEventHandler ServiceEventCaused;
     
        #endregion

        #region Public Functions

        /// <summary>
        /// Инициализировать
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // The whole initialization runs under the lock, so a concurrent SendMessage or Release
            // waits until the handle and the state are both set.
            lock (_syncObj) {
                logger.Info("Инициализация ...");
                // Any state other than NotInitialized counts as success, including Started, so
                // calling Initialize twice is harmless.
                if (this.State != ServiceStates.NotInitialized) {
                    logger.Warn("Уже инициализирован");
                    return true;
                }
                try {
                    // Loads the proxy context and opens the connection. If it throws, _state stays
                    // NotInitialized and a later Initialize or Start can try again.
                    InitServiceContext();
                }
                catch (ServiceException ex) {
                    logger.Error("Ошибка инициализации подключения к сервису. {0}", ex.ToString());
                    // Nobody may have subscribed yet, so the fault event is raised only to a subscriber.
                    ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка инициализации подключения к сервису. {0}", ex.Message), ex.Code));
                    // On both failure paths _proxyHandle keeps whatever value it had before the
                    // call.
                    return false;
                }
                catch (Exception ex) {
                    logger.Error("Ошибка инициализации подключения к сервису. {0}", ex.Message);
                    ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка инициализации подключения к сервису. {0}", ex.Message)));
                    return false;
                }
                // State changes only after the handle is stored, so the poll's _proxyHandle check
                // and SendMessage's state check never see a half-opened connection.
                _state = ServiceStates.Initialized;

                // The returned task is not awaited. Its outcome reaches subscribers later as a
                // ClientInfoEventArgs or a FaultMessageEventArgs, and Initialize returns true
                // either way.
                GetClientInfoAsync();//обновляем данные о клиенте, если что-то жизненно важное изменилось, приходят события от ТО

                logger.Info("Инициализация завершена. ServiceUrl: {0}; Ssl: {1}; CheckPeriod: {2}", _serverURL, _useSSL, _checkPeriod);
            }
            return true;
        }

        /// <summary>
        /// Запустить обмен сообщениями с сервисом ЭД
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            // Start initializes on demand, so callers may skip Initialize. A failed initialization
            // makes Start return false without touching the timer.
            if (_state == ServiceStates.NotInitialized && !Initialize()) return false;

            logger.Info("Старт опроса сервиса {0} ...", _serverURL);
            // Only Initialized leads to arming the timer. The remaining case, Stopping, falls
            // through to the error below, so Start during a stop returns false.
            if (State == ServiceStates.Initialized) {
                return StartCheckServiceTimer();
            }
            else if (State == ServiceStates.Started || State == ServiceStates.Starting) {
                logger.Warn("Опрос сервиса уже запущен");
                return true;
            }
            logger.Error("Не инициализирован");
            return false;
        }

        /// <summary>
        /// Отправить сообщение сервису ЭД
        /// </summary>
        /// <param name="edMsg">Сообщение для отправки. EnvelopeMsg - Envelope документа</param>
        /// <returns>False - если ошибка</returns>
        public bool SendMessage(EDMessageEventArgs edMsg)
        {
            // Logged before the lock is taken, so this line can appear long before the send if a
            // poll holds _syncObj.
            logger.Info("Начало отправки сообщения в ТО. MessageType: {0}; EnvelopeId: {1}", edMsg.Header.MessageType, edMsg.Header.EnvelopeId);
            lock (_syncObj) {
                // Sending is allowed from Initialized onward, without a running poll, but requires
                // a subscriber because every failure below is raised unguarded through
                // ServiceEventCaused.
                if ((_state == ServiceStates.Initialized || _state == ServiceStates.Started || _state == ServiceStates.Starting || 
                     _state == ServiceStates.Stopping) && ServiceEventCaused != null) {
                    try {
                        logger.Info("Отправка сообщения в ТО. MessageType: {0}; EnvelopeId: {1}", edMsg.Header.MessageType, edMsg.Header.EnvelopeId);
                        // An empty string from header serialization is treated as failure; the
                        // body is never sent in that case.
                        string headerStr = EDHeader.CreateXmlFromHeader(edMsg.Header);
                        if (headerStr.Length == 0) {
                            logger.Error("Ошибка отправки сообщения сервису ЭД. Ошибка формирования заголовка");
                            ServiceEventCaused(this, new FaultMessageEventArgs("Ошибка отправки сообщения сервису ЭД. Ошибка формирования заголовка"));
                            return false;
                        }
                        else {
                            try {
                                // The proxy receives the serialized header and the raw body under
                                // the connection handle. The lock is held for up to kWaitTimeout,
                                // which also holds back the poll.
                                Task<SendMsgResult> t = EDServiceProxy.Inst.SendEnvelopedMsg(_proxyHandle, headerStr, edMsg.MessageBody);
                                if (t.Wait(kWaitTimeout)) {
                                    // The caller's header object is changed in place, so after a
                                    // true return edMsg.Header carries the server-assigned
                                    // HistoryId and SessionID.
                                    edMsg.Header.HistoryId = t.Result.HistoryId;
                                    edMsg.Header.SessionID = t.Result.SessionId;
                                }
                                else {
                                    throw new EDServiceException(-1, "Таймаут отправки сообщения на сервер", null);
                                }
                            }
                            catch (AggregateException ex) {
                                // Rethrowing the first inner exception lets the ServiceException
                                // catch below see the proxy's own error type and code.
                                throw ex.InnerExceptions[0];
                            }
                        }
                    }
                    catch (ServiceException ex) {
                        logger.Error("Ошибка отправки сообщения сервису ЭД. {0}", ex.ToString());
                        // This reports the fault with code -1 and the exception attached, whatever
                        // code the ServiceException itself had.
                        ServiceEventCaused(this, new FaultMessageEventArgs(String.Format("Ошибка отправки сообщения сервису ЭД. {0}", ex.ToString()), -1, ex));
                        return false;
                    }
                    catch (Exception ex) {
                        logger.Error("Ошибка отправки сообщения сервису ЭД. {0}", ex.Message);
                        ServiceEventCaused(this, new FaultMessageEventArgs("Ошибка отправки сообщения сервису ЭД", -1, ex));
                        return false;
                    }
                }
                else {
                    logger.Error("Ошибка отправки сообщения сервису ЭД. EDServiceAdapter не инициализирован");
                    // Returns false without raising an event, which also covers the case where
                    // nobody is subscribed.
                    return false;
                }
            }
            logger.Info("Сообщение отправлено. MessageType: {0}; EnvelopeId: {1}", edMsg.Header.MessageType, edMsg.Header.EnvelopeId);
            return true;
        }
       
        /// <summary>
        /// Отправить чат-сообщение
        /// </summary>
        /// <param name="chatMsg">Сообщение для отправки</param>
        /// <returns></returns>
        public bool SendChatMessage(ChatMessageEventArgs chatMsg)
        {
            // Only the lock and the timeout surround this call; _state is not checked, so the
            // proxy receives whatever _proxyHandle currently holds.
            lock (_syncObj) {
                try {
                    // Only the text of the chat message is sent; nothing from the server's reply
                    // is used.
                    Task t = EDServiceProxy.Inst.SendChatMsg(_proxyHandle, chatMsg.ChatMsg.Message);
                    try {
                        if (!t.Wait(kWaitTimeout)) {
                            throw new EDServiceException(-1, "Таймаут отправки сообщения чата", null);
                        }
                    }
                    catch (AggregateException ex) {
                        throw ex.InnerExceptions[0];
                    }

                }
                catch (ServiceException ex) {
                    // Unlike SendMessage, this path passes the ServiceException's own code to the
                    // fault event.
                    ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка отправки сообщения чата сервису ЭД. {0}", ex.ToString()), ex.Code));
                    return false;
                }
                catch (Exception ex) {
                    ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка отправки сообщения чата сервису ЭД. {0}", ex.Message)));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Запросить историю сессии
        /// </summary>
        /// <param name="sessionID">Session</param>
        /// <returns></returns>
        public bool GetSessionHistory(String sessionID, out CALVELIASession session)
        {
            // Set first so every failure path leaves the out parameter null.
            session = null;
            try {
                lock (_syncObj) {
                    // The continuation turns the XML result into CALVELIASession. Its faults and
                    // cancellation end up as an AggregateException from Wait, which is unwrapped
                    // below.
                    var t = EDServiceProxy.Inst.GetSessionHistory(_proxyHandle, sessionID).ContinueWith<CALVELIASession>(pt => {
                        // On success the proxy's XML result is deserialized into the session
                        // object inside the continuation, so a deserialization error also surfaces
                        // through Wait.
                        if (pt.Status == TaskStatus.RanToCompletion) {
                            return SerializationHelper.DeserializeFromXml<CALVELIASession>(pt.Result);
                        }
                        else if(pt.Exception != null) {
                            // Rethrowing the proxy's first inner exception means that after Wait
                            // wraps it again, the unwrap below returns that original exception
                            // rather than a nested AggregateException.
                            throw pt.Exception.InnerExceptions[0];
                        }
                        else {
                            // Reached when the proxy task was cancelled: there is no exception to
                            // pass on, so a generic one with code -1 stands in.
                            throw new EDServiceException(-1, "Ошибка получения истории для сессии", null);
                        }
                    });
                    try {
                        if (t.Wait(kWaitTimeout)) {
                            // session is assigned only when the continuation finishes within
                            // kWaitTimeout; a timeout leaves it null and reports a fault.
                            session = t.Result;
                        }
                        else {
                            throw new EDServiceException(-1, "Таймаут ожидания ответа с историей сессии", null);
                        }
                    }
                    catch (AggregateException ex) {
                        throw ex.InnerExceptions[0];
                    }
                    
                }
            }
            catch (ServiceException ex) {
                ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка при получении информации о сесии {0}. {1}", sessionID, ex.ToString()), ex.Code));
                return false;
            }
            catch (Exception ex) {
                // A non-service exception is attached to the fault event through the named ex
                // argument, with no code.
                ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка при получении информации о сесии {0}", sessionID), ex: ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Остановить обмен сообщениями с сервисом ЭД
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            // Stops the poll first. StopCheckServiceTimer returns the adapter to Initialized, so
            // the next check goes on to release the connection.
            if ((_state == ServiceStates.Starting || _state == ServiceStates.Started) && !StopCheckServiceTimer()) return false;

            // Because of the step above, Stop both stops polling and closes the connection. A Stop
            // call on an adapter that was only initialized releases it too, and Release's result
            // does not change Stop's return value.
            if (_state == ServiceStates.Initialized)
            {
                Release();
            }
            return true;
        }

        /// <summary>
        /// Освободить подключение к сервису
        /// </summary>
        /// <returns></returns>
        public bool Release()
        {
            lock (_syncObj) {
                // Releasing an adapter that was never initialized is a no-op that reports success.
                if (_state == ServiceStates.NotInitialized) {
                    return true;
                }
                // Started, Starting or Stopping return false: the poll must be stopped before the
                // connection can be released.
                if (_state != ServiceStates.Initialized) {
                    return false;
                }
                try {
                    // On failure the state stays Initialized, so Release can be called again.
                    ReleaseServiceContext();
                }
                catch (ServiceException ex) {
                    logger.Error("Ошибка освобождения контекста подключения к сервису. {0}", ex.ToString());
                    return false;
                }
                catch (Exception ex) {
                    logger.Error("Ошибка освобождения контекста подключения к сервису. {0}", ex.Message);
                    return false;
                }
                // The settings go back to their defaults (no SSL, 30 s), and the kept _configParams
                // are applied again, so a new Initialize uses the configured URL, SSL and period.
                _useSSL = false;
                _checkPeriod = 30;
                var pars = _configParams;
                // Clearing the field first makes the reference check in SetConfigParams see a
                // different dictionary, so the same settings are parsed again instead of skipped.
                _configParams = null;
                SetConfigParams(pars);
                // Set last, after the handle has been cleared by ReleaseServiceContext, so
                // Initialize can open a new connection.
                _state = ServiceStates.NotInitialized;
            }
            return true;
        }

        /// <summary>
        /// Запросить информацию о клиенте
        /// </summary>
        /// <returns>null - если ошибка</returns>
        public Task<ClientInfo> GetClientInfoAsync()
        {
            // No lock and no connection handle are used; the request passes an empty string and
            // the current _serverURL, so it works even before Initialize finishes. The returned
            // task completes with null rather than a fault when the request fails.
            return EDServiceProxy.Inst.GetClientInfo("", _serverURL).ContinueWith<ClientInfo>(pt => {
                try {
                    try {
                        // pt.Result throws an AggregateException if the proxy task faulted. The
                        // inner catches unwrap it so the outer catches can tell ServiceException
                        // from other errors.
                        var clientInfo = ProcessClientInfo(pt.Result);
                        // On success subscribers get the parsed client info through the event as
                        // well as through the task result.
                        ServiceEventCaused?.Invoke(this, new ClientInfoEventArgs(clientInfo));
                        return clientInfo;
                    }
                    catch (AggregateException ex) {
                        throw ex.InnerExceptions[0];
                    }
                    catch (Exception ex) {
                        throw ex;
                    }
                }
                catch (ServiceException ex) {
                    ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка при получении информации о пользователе. {0}", ex.ToString()), ex.Code));
                }
                catch (Exception ex) {
                    ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка при получении информации о пользователе. {0}", ex.Message)));
                }
                return null;
            });
        }

        /// <summary>
        /// Запросить информацию о клиенте
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public bool GetClientInfo(out ClientInfo client)
        {
            // client stays null on every path except a successful parse within the timeout.
            client = null;
            try {
                // Like GetClientInfoAsync, this uses no lock and no handle, and it can be called
                // in any state.
                var t = EDServiceProxy.Inst.GetClientInfo("", _serverURL);
                try {
                    if (t.Wait(kWaitTimeout)) {
                        // ProcessClientInfo can throw on malformed XML. That exception is not an
                        // AggregateException, so it reaches the generic catch and is reported as a
                        // fault.
                        client = ProcessClientInfo(t.Result);
                        ServiceEventCaused?.Invoke(this, new ClientInfoEventArgs(client));
                        return true;
                    }
                    else {
                        throw new EDServiceException(-1, "Таймаут пролучения информации о клиенте", null);
                    }
                }
                catch (AggregateException ex) {
                    throw ex.InnerExceptions[0];
                }
            }
            catch (ServiceException ex) {
                ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка при получении информации о пользователе. {0}", ex.ToString()), ex.Code));
            }
            catch (Exception ex) {
                ServiceEventCaused?.Invoke(this, new FaultMessageEventArgs(String.Format("Ошибка при получении информации о пользователе. {0}", ex.Message)));
            }
            return false;
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Инициализация контекста для вызова прокси-функций
        /// </summary>
        private void InitServiceContext()
        {
            // The directory comes from the location of the assembly that defines EDServiceProxy;
            // the native library is expected to sit beside it.
            string strExeFilePath = Path.GetDirectoryName((new Uri(typeof(EDServiceProxy).Assembly.CodeBase)).LocalPath);

            // Builds a Windows-style path "<dir>\EDServiceProxy.dll" and loads the proxy context
            // from it before any connection call.
            EDServiceProxy.Inst.initContext(String.Format("{0}\\EDServiceProxy.dll", strExeFilePath));
            // Must run after the context is loaded and before Initialize, because the SSL mode
            // applies to the connection that Initialize opens. It reads _useSSL as set by
            // SetConfigParams.
            EDServiceProxy.Inst.SetConnectionOptions(true, true, _useSSL);
            try {
                // The local time is passed in the format day.month.year followed by 24-hour
                // hours:minutes:seconds, two digits each except a four-digit year.
                var t = EDServiceProxy.Inst.Initialize("", _serverURL, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                if (t.Wait(kWaitTimeout)) {
                    // This handle is passed to every later proxy call, and the poll treats
                    // IntPtr.Zero as "not connected".
                    _proxyHandle = t.Result;
                }
                else {
                    // On timeout the context stays loaded and _proxyHandle keeps its old value,
                    // since nothing here undoes initContext.
                    throw new EDServiceException(-1, "Таймаут ожидания инициализации подключения к сервису", null);
                }
            }
            catch(AggregateException ex) {
                throw ex.InnerExceptions[0];
            }
            catch(Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Удалить контекст для вызова прокси-функций
        /// </summary>
        private void ReleaseServiceContext()
        {
            try {
                // The handle is released first; the context is unloaded only after the release
                // completes.
                var t = EDServiceProxy.Inst.Release(_proxyHandle);
                if (t.Wait(kWaitTimeout)) {
                    // Clearing the handle makes a poll tick that is still queued skip its work
                    // through the IntPtr.Zero check.
                    _proxyHandle = System.IntPtr.Zero;
                    EDServiceProxy.Inst.releaseContext();
                }
                else {
                    // On timeout the handle and context are kept, so the caller's state stays
                    // Initialized with a handle that may or may not still be open.
                    throw new EDServiceException(-1, "Таймаут ожидания подключения к сервису", null);
                }
            }
            catch(AggregateException ex) {
                throw ex.InnerExceptions[0];
            }
            catch(Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Обработать информацию о клиенте
        /// </summary>
        /// <param name="xmlBytes"></param>
        /// <returns></returns>
        private ClientInfo ProcessClientInfo(byte[] xmlBytes)
        {
            XmlDocument xd = new XmlDocument();
            // A null resolver keeps XmlDocument from fetching external DTDs or entities named in
            // the server's XML.
            xd.XmlResolver = null;
            var ms = new MemoryStream(xmlBytes);
            xd.Load(ms);
            // The client data is read from the parsed envelope by ClientInfo; any error there
            // propagates to the caller, which reports it as a fault.
            return ClientInfo.CreateFromEnvelope(xd);
        }

        /// <summary>
        /// Получить код компьютера
        /// </summary>
        /// <param name="computerCode"></param>
        /// <returns></returns>
        public bool GetComputerCode(out String computerCode)
        {
            // Set before any exit so a failed context load returns false with an empty code.
            computerCode = "";

            // Does not depend on Initialize: the proxy context is loaded here if needed, using the
            // same path rule as InitServiceContext.
            if (!EDServiceProxy.Inst.IsInitialized) {
                string strExeFilePath = Path.GetDirectoryName((new Uri(typeof(EDServiceProxy).Assembly.CodeBase)).LocalPath);
                try {
                    EDServiceProxy.Inst.initContext(String.Format("{0}\\EDServiceProxy.dll", strExeFilePath));
                }
                catch (Exception) {
                    return false;
                }
            }

            // Errors from the proxy call itself are not caught here and reach the caller.
            computerCode = EDServiceProxy.Inst.GetComputerCode();
            return true;
        }


        #region CheckServiceTimer
        /// <summary>
        /// Запустиьт таймер проверки новых сообщений
        /// </summary>
        /// <returns></returns>
        private bool StartCheckServiceTimer()
        {
            // Idempotent: a second Start while polling neither creates another timer nor raises
            // another event.
            if (State == ServiceStates.Started || State == ServiceStates.Starting) return true;

            // Both the poll and the start notice below raise the event without a null check, so
            // polling refuses to start without a subscriber.
            if (ServiceEventCaused == null) {
                logger.Error("Не заданы параметры инициализации");
                return false;
            }

            // An empty URL can come from a "ServiceURL" config value of ""; SetConfigParams
            // accepts it, so it is rejected here.
            if (_serverURL == null || _serverURL.Length == 0) {
                logger.Error("Ошибка при старте опроса сервиса. Не указан адрес для подключения");
                ServiceEventCaused(this, new FaultMessageEventArgs("Ошибка при старте опроса сервиса. Не указан адрес для подключения"));
                return false;
            }

            // The timer is created only when none exists; StopCheckServiceTimer sets the field to
            // null, so each restart builds a new timer. With _checkPeriod = 30, both the first
            // delay and the period are 30 * 1000 = 30000 ms.
            if (_checkServiceTimer == null) {
                _checkServiceTimer = new System.Threading.Timer(
                    CheckServiceTimerElapsed, 
                    null,
                    _checkPeriod * 1000,
                    _checkPeriod * 1000);
            }

            // Set after the timer is created. A tick cannot fire earlier than _checkPeriod
            // seconds, and the callback returns at once while _state is not Started.
            _state = ServiceStates.Started;

            logger.Info("Опрос сервиса ЭД начат. Адрес сервиса: {0}. Период опроса: {1} секунд", _serverURL, _checkPeriod);
            SystemMessageEventArgs args = new SystemMessageEventArgs(swMessage: String.Format(
                "Опрос сервиса ЭД начат. Адрес сервиса: {0}. Период опроса: {1} секунд", _serverURL, _checkPeriod));
            // Subscribers learn the address and period from this system message.
            ServiceEventCaused(this, args);
            return true;
        }

        /// <summary>
        /// Остановить таймер проверки новых сообщений
        /// </summary>
        /// <returns></returns>
        private bool StopCheckServiceTimer()
        {
            // Calling Stop when polling is not running does nothing and reports success.
            if (this.State != ServiceStates.Starting && this.State != ServiceStates.Started) return true;

            using (var autoEvent = new AutoResetEvent(false)) {
                // Stopping makes the poll bail out at its next state check: before the list
                // request, between items, before a body fetch and before delivery.
                _state = ServiceStates.Stopping;
                // The field is cleared before disposal, so a later callback finds null; one
                // already running ignores the disposed timer in its finally block.
                var ct = _checkServiceTimer;
                _checkServiceTimer = null;
                // Dispose with a wait handle signals autoEvent once every callback that has
                // already started has finished.
                ct.Dispose(autoEvent);
                // The wait is bounded to 10 s. The state is reset even if a poll is still inside a
                // proxy call, which can take up to kWaitTimeout.
                autoEvent.WaitOne(10000);//максимум на 10 секунд
                // Back to Initialized, so Release is now allowed and Start can arm a new timer.
                _state = ServiceStates.Initialized;
            }

            logger.Info("Опрос сервиса ЭД завершен");
            SystemMessageEventArgs args = new SystemMessageEventArgs(swMessage: "Опрос сервиса ЭД завершен");
            ServiceEventCaused(this, args);
            return true;
        }

        /// <summary>
        /// Обработка таймера. Периодический опрос сервиса на наличие входящих сообщений
        /// </summary>
        /// <param name="state"></param>
        private void CheckServiceTimerElapsed(Object state)
        {
            // Runs on a thread-pool thread. A queued tick after Stop or Release returns here
            // without touching the timer.
            if (_state != ServiceStates.Started || ServiceEventCaused == null || _proxyHandle == System.IntPtr.Zero) return;

            // The timer is paused for the whole poll, so a slow service (each proxy call may wait
            // up to a minute) cannot make ticks overlap. The finally block re-arms it on every
            // exit path, including the early returns. Stop may clear and dispose the timer at any
            // moment, so this poll keeps its own reference and ignores a timer already disposed.
            var timer = _checkServiceTimer;
            try {
                // Timeout.Infinite for both the due time and the period suspends the timer until
                // the finally block re-arms it.
                if (timer != null) timer.Change(Timeout.Infinite, Timeout.Infinite);   // Останавливаем таймер
            }
            catch (ObjectDisposedException) { }
            
            try {
                logger.Info("Начало опроса новых входящих сообщений от ТС");
                byte[] lstXml = null;
                try {                    
                    lock (_syncObj) {
                        // Checked again under the lock because Stop can change the state between
                        // the tick's first check and acquiring _syncObj; skipping here avoids
                        // starting a call that might wait a full minute.
                        if (_state != ServiceStates.Started) {//необходимо для того, чтобы не отработать первую вызванную функцию с таймаутом
                            logger.Warn("Опрос новых входящих сообщений остановлен!");
                            return;
                        }
                        // Returns the XML list of new chat messages and document headers for this
                        // connection.
                        Task<byte[]> t = EDServiceProxy.Inst.CheckNewMessages(_proxyHandle);
                        try {
                            if (t.Wait(kWaitTimeout)) {
                                lstXml = t.Result;
                            }
                            else {
                                // This timeout uses ServiceException so it follows the same
                                // connection-error path as a failed call.
                                throw new ServiceException(-1, "Таймаут получения списка новых сообщений из ТО", null);
                            }
                        }
                        catch (AggregateException ex) {
                            throw ex.InnerExceptions[0];
                        }
                    }
                }
                catch (ServiceException ex) {
                    logger.Error("Ошибка при опросе сервера ЭД. {0}", ex.ToString());
                    // Only the first failure in a row raises a fault event; later failures are
                    // only logged until a successful poll clears the flag below.
                    if(!_isConnectionError) {
                        ServiceEventCaused(this, new FaultMessageEventArgs(String.Format("Ошибка при опросе сервера ЭД. {0}", ex.ToString()), ex.Code));
                        _isConnectionError = true;
                    }
                    // Leaving here still re-arms the timer in the finally block, so polling keeps
                    // trying at the normal period.
                    return;
                }
                catch (Exception ex) {
                    logger.Error("Ошибка при опросе сервера ЭД. {0}", ex.Message);
                    // Non-service errors always raise an event, whatever the value of
                    // _isConnectionError.
                    ServiceEventCaused(this, new FaultMessageEventArgs("Ошибка при опросе сервера ЭД", ex: ex));
                    return;
                }

                // The first successful list request after a connection error tells subscribers
                // that the connection is back.
                if (_isConnectionError) {
                    _isConnectionError = false;
                    logger.Info("Соединение с сервисом восстановлено");
                    ServiceEventCaused(this, new SystemMessageEventArgs(swMessage: "Соединение с сервисом восстановлено"));
                }

                System.Collections.IEnumerable lst = null;
                try {
                    logger.Info("Начало обработки входящих сообщений из ТО");
                    // BuildMessageList reports malformed XML itself and returns what it parsed so
                    // far. This catch receives what escapes it, such as a null list from the proxy
                    // rejected by the MemoryStream constructor.
                    lst = BuildMessageList(lstXml);

                }
                catch (Exception ex) {
                    logger.Error("Ошибка при опросе сервера ЭД.Ошибка обработки ответа от сервера. {0}", ex.Message);
                    ServiceEventCaused(this, new FaultMessageEventArgs(
                        "Ошибка при опросе сервера ЭД. Ошибка обработки ответа от сервера", ex: ex));
                    return;
                }

                if (lst != null) {
                    logger.Info("Оповещение о входящих сообщениях");
                    // Items arrive in list order: all chat messages first, then all document
                    // headers.
                    foreach (Object lstItem in lst) {
                        // Reset per item so a failed body fetch cannot leave the previous
                        // message's body in place.
                        lstXml = null;
                        // A stop during delivery ends the poll at the next item; the remaining
                        // items are not acknowledged and are not handed over.
                        if (_state != ServiceStates.Started) return;
                        // Chat messages are delivered as they are, with no body request and no
                        // ticket.
                        if (lstItem is ChatMessage) ServiceEventCaused(this, new ChatMessageEventArgs(lstItem as ChatMessage));
                        else if (lstItem is EDHeader) {
                            EDHeader edHeader = (EDHeader)lstItem;
                            try {
                                lock (_syncObj) {
                                    if (_state != ServiceStates.Started) return;
                                    // The body is looked up by the session id and history id that
                                    // came in the header list.
                                    Task<byte[]> t = EDServiceProxy.Inst.GetMessageBody(_proxyHandle, edHeader.SessionID, edHeader.HistoryId);
                                    try {
                                        if (t.Wait(kWaitTimeout)) {
                                            lstXml = t.Result;
                                        }
                                        else {
                                            throw new EDServiceException(-1, "Таймаут получения тела сообщения", null);
                                        }
                                    }
                                    catch (AggregateException ex) {
                                        throw ex.InnerExceptions[0];
                                    }
                                }
                            }
                            catch (ServiceException ex) {
                                logger.Error("Ошибка получения тела входящего сообщения {0}. {1}", edHeader.MessageType, ex.ToString());
                                var args = new FaultMessageEventArgs(String.Format("Ошибка получения тела входящего сообщения {0}. {1}",
                                    edHeader.MessageType, ex.ToString()), ex.Code);
                                // The header is attached under "messageHeader" so a subscriber can
                                // tell which message failed; no ticket is sent and the poll goes
                                // on to the next item.
                                args.Params.Add("messageHeader", edHeader);
                                ServiceEventCaused(this, args);
                                continue;
                            }
                            catch (Exception ex) {
                                logger.Error("Ошибка получения тела входящего сообщения {0}. {1}", edHeader.MessageType, ex.Message);
                                var args = new FaultMessageEventArgs(String.Format("Ошибка получения тела входящего сообщения {0}", edHeader.MessageType),
                                    ex: ex);
                                args.Params.Add("messageHeader", edHeader);
                                ServiceEventCaused(this, args);
                                continue;
                            }

                            // The body is an envelope. Its own header fills in the fields that the
                            // short list entry lacks; the other fields of edHeader keep their list
                            // values.
                            try {
                                using (var ms = new MemoryStream(lstXml)) {
                                    XmlDocument xd = new System.Xml.XmlDocument();
                                    xd.XmlResolver = null;
                                    xd.Load(ms);
                                    var hd = EDHeader.CreateFromEnvelope(xd);
                                    edHeader.EnvelopeId = hd.EnvelopeId;
                                    edHeader.InitialEnvelopeId = hd.InitialEnvelopeId;
                                    edHeader.ProcId = hd.ProcId;
                                    edHeader.UserInfo.AlbumVersion = hd.UserInfo.AlbumVersion;
                                    edHeader.UserInfo.CustomsCode = hd.UserInfo.CustomsCode;
                                    edHeader.UserInfo.ExchType = hd.UserInfo.ExchType;
                                    edHeader.UserInfo.ParticipantID = hd.UserInfo.ParticipantID;
                                    edHeader.UserInfo.MessageKind = hd.UserInfo.MessageKind;
                                }
                            }
                            catch (Exception ex) {
                                // A parse failure is only logged. The message is still delivered
                                // below with the header fields from the list.
                                logger.Error("Ошибка парсинга входящего сообщения {0}. {1}", edHeader.MessageType, ex.Message);
                            }

                            // The subscriber receives the raw body bytes together with the
                            // completed header.
                            var edMsg = new EDMessageEventArgs(lstXml, edHeader);
                            if (_state != ServiceStates.Started) return;
                            // The handler's return value decides the ticket. True sends a positive
                            // ticket (status 0, empty text); false falls through to the negative
                            // ticket below. With several subscribers, C# delegate invocation
                            // yields the last handler's result.
                            if (ServiceEventCaused(this, edMsg)) {                                
                                try {
                                    lock (_syncObj) {
                                        Task t = EDServiceProxy.Inst.SendTicket(_proxyHandle, edHeader.SessionID, edHeader.HistoryId,
                                            edHeader.Order, edHeader.MessageType, 0, "");
                                        try {
                                            if (!t.Wait(kWaitTimeout)) {
                                                throw new EDServiceException(-1, "Таймаут отправки подтверждения получения", null);
                                            }
                                        }
                                        catch (AggregateException ex) {
                                            throw ex.InnerExceptions[0];
                                        }
                                    }
                                    // Skips the negative ticket after a successful
                                    // acknowledgement.
                                    continue;
                                }
                                catch (Exception ex) {
                                    logger.Error("Ошибка поддтверждения входящего сообщения {0}. {1}", edHeader.MessageType, ex.Message);
                                    var args = new FaultMessageEventArgs(String.Format("Ошибка поддтверждения входящего сообщения {0}", edHeader.MessageType),
                                        ex: ex);
                                    args.Params.Add("messageHeader", edHeader);
                                    ServiceEventCaused(this, args);
                                    // If the positive ticket fails, a fault is raised and no
                                    // negative ticket follows.
                                    continue;
                                }
                            }
                            // Sent when the handler returned false: status -1 with an error text,
                            // using the same session, history, order and message type as the
                            // positive ticket.
                            try {
                                lock (_syncObj) {
                                    Task t = EDServiceProxy.Inst.SendTicket(_proxyHandle, edHeader.SessionID, edHeader.HistoryId,
                                        edHeader.Order, edHeader.MessageType, -1, "Ошибка обработки сообщения");
                                    try {
                                        if (!t.Wait(kWaitTimeout)) {
                                            throw new EDServiceException(-1, "Таймаут отправки подтверждения получения", null);
                                        }
                                    }
                                    catch (AggregateException ex) {
                                        throw ex.InnerExceptions[0];
                                    }
                                }
                            }
                            catch (Exception ex) {
                                logger.Error("Ошибка поддтверждения входящего сообщения {0}. {1}", edHeader.MessageType, ex.Message);
                                var args = new FaultMessageEventArgs(String.Format("Ошибка поддтверждения входящего сообщения {0}", edHeader.MessageType),
                                    ex: ex);
                                args.Params.Add("messageHeader", edHeader);
                                ServiceEventCaused(this, args);
                            }
                        }
                    }
                }
                logger.Info("Конец опроса новых входящих сообщений от ТС");
            }
            finally {
                // This restarts the timer even after an early return. A timer that
                // StopCheckServiceTimer has already disposed is not re-armed.
                try {
                    // Re-arms with the current _checkPeriod, so a period changed through
                    // ConfigParams takes effect from the next tick.
                    if (timer != null) timer.Change(_checkPeriod * 1000, _checkPeriod * 1000);//запускаем таймер при любом исходе  
                }
                catch (ObjectDisposedException) { }
            }

        }

        /// <summary>
        /// Сформировать список сообщений (EDHeader and ChatMessage) из полученного списка
        /// </summary>
        /// <param name="listXml"></param>
        /// <returns></returns>
        private System.Collections.IEnumerable BuildMessageList(Byte[] listXml)
        {
            // Chat messages and document headers go into one ArrayList that is returned in every
            // case; callers tell the items apart by type.
            EDHeader edHeader = null;
            ChatMessage chatMessage = null;
            System.Xml.XmlElement xmlItem = null;
            System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
            // As elsewhere, a null resolver keeps the server's list from pulling in external DTDs
            // or entities.
            xd.XmlResolver = null;
            System.Xml.Serialization.XmlSerializer xs = null;
            // A null listXml throws from this constructor before the try below, so the caller's
            // catch handles it instead of this method.
            MemoryStream ms = new System.IO.MemoryStream(listXml);
            System.Collections.ArrayList EDMsgList = new System.Collections.ArrayList();

            try {
                xd.Load(ms);

                // The "//" path finds the first MessagesList element anywhere in the document; a
                // missing section just skips that part.
                System.Xml.XmlElement lst = xd.SelectSingleNode("//MessagesList/ChatMessageList") as System.Xml.XmlElement;
                if (lst != null) {
                    // GetElementsByTagName matches descendants at any depth under the section, not
                    // only direct children.
                    System.Xml.XmlNodeList xnl = lst.GetElementsByTagName("ChatMessage");
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(ChatMessage));

                    foreach (Object objItem in xnl) {
                        chatMessage = null;
                        xmlItem = objItem as System.Xml.XmlElement;
                        if (xmlItem == null) continue;

                        // Each element is deserialized on its own from its OuterXml; a result that
                        // is not a ChatMessage is skipped.
                        chatMessage = xs.Deserialize(new StringReader(xmlItem.OuterXml)) as ChatMessage;
                        if (chatMessage == null) continue;

                        EDMsgList.Add(chatMessage);
                    }
                }

                lst = xd.SelectSingleNode("//MessagesList/MessageList") as System.Xml.XmlElement;
                if (lst != null) {
                    System.Xml.XmlNodeList xnl = lst.GetElementsByTagName("Header");
                    xs = new System.Xml.Serialization.XmlSerializer(typeof(EDHeader));
                    foreach (Object objItem in xnl) {
                        edHeader = null;
                        xmlItem = objItem as System.Xml.XmlElement;
                        if (xmlItem == null) continue;

                        // Headers are deserialized the same way. The fields that only the envelope
                        // carries are filled later by the poll from the message body.
                        edHeader = xs.Deserialize(new StringReader(xmlItem.OuterXml)) as EDHeader;
                        if (edHeader == null) continue;

                        EDMsgList.Add(edHeader);
                    }
                }
            }
            catch (Exception ex) {
                // On a parse error, items already added are kept and returned, so a malformed
                // header section still lets the chat messages through. The event is raised without
                // a null check; the poll checks for a subscriber before it calls here.
                ServiceEventCaused(this, new FaultMessageEventArgs(
                    "Ошибка обработки списка новых сообщений. Неверный внутренний формат", ex: ex));
            }

            return EDMsgList;
        }

        /// <summary>
        /// Установить параметры конфигурации
        /// </summary>
        /// <param name="pars"></param>
        private void SetConfigParams(IDictionary<String, String> pars)
        {
            // Comparison is by reference: passing the stored dictionary again changes nothing.
            // Release sets the field to null first for that reason.
            if (_configParams != pars) {
                _configParams = pars;
                // A null dictionary is stored as is and leaves the current URL, SSL mode and
                // period unchanged.
                if (_configParams != null) {
                    string paramVal = "";
                    // Missing keys keep the current values. A null URL value is ignored, but an
                    // empty string is accepted.
                    if (_configParams.TryGetValue("ServiceURL", out paramVal)) {
                        if (paramVal != null) _serverURL = paramVal;
                    }
                    if (_configParams.TryGetValue("UseSSL", out paramVal)) {
                        // The value must be an integer: "0" gives false and any other number, such
                        // as "1", gives true. Text that is not an integer throws FormatException
                        // out of the ConfigParams setter or Release.
                        _useSSL = (Int32.Parse(paramVal) == 0) ? false : true;
                    }
                    if (_configParams.TryGetValue("CheckPeriod", out paramVal)) {
                        // A negative or non-numeric value throws from uint.Parse, which leaves
                        // _checkPeriod as it was.
                        uint period = uint.Parse(paramVal);
                        // Periods below 20 seconds become 30 instead of being clamped: "10" gives
                        // 30, "20" stays 20, "45" stays 45.
                        if (period >= 20) _checkPeriod = period;
                        else _checkPeriod = 30;
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
