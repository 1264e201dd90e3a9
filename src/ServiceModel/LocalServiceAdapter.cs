/*
 * Moves message files between the program and two local folders. SendMessage writes each message
 * body as an XML file into the input folder. Meanwhile a System.Threading.Timer polls the output
 * folder, parses each XML file as a SOAP envelope and raises ServiceEventCaused with its header
 * and Body content. Calls follow Initialize, Start, Stop, Release, which walk _state through its
 * values, and ConfigParams must be filled before Initialize reads the folders and period from it.
 * _syncObj is shared by configuration, release, sending and the handling of each polled file.
 */
using CALVELIA.LanneNex.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace CALVELIA.LanneNex.ServiceModel
{
	public class LocalServiceAdapter : IESADMessageService, IESADService
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public event ServiceEventHandler ServiceEventCaused;

		/// <summary>
		/// Moves NotInitialized, Initialized (Initialize), Starting, Started (Start), Stopping,
		/// Initialized (Stop), NotInitialized (Release). Each lifecycle method and SendMessage
		/// checks it first.
		/// </summary>
		private ServiceStates _state = ServiceStates.NotInitialized;

		/// <summary>
		/// Created by StartCheckServiceTimer only when null and set back to null by
		/// StopCheckServiceTimer, so each start after a stop builds a new timer.
		/// </summary>
		private Timer _checkServiceTimer = null;

		private string _inputCatalog = "";
		private string _outputCatalog = "";
		/// <summary>
		/// Seconds between polls. Initialize accepts values of 5 or more, and the timer multiplies
		/// the value by 1000 to get milliseconds.
		/// </summary>
		private uint _checkPeriod = 10;	//Период проверки сообщений на сервере в секундах

		/// <summary>
		/// Read by Initialize under the keys InputDir, OutputDir and CheckPeriod; other keys are
		/// ignored.
		/// </summary>
		private IDictionary<string, string> _configParams = new Dictionary<string, string>();     //параметры конфигурации

		/// <summary>
		/// Held by SendMessage and around each polled file, so a send never runs while a polled
		/// file is being handled.
		/// </summary>
		private object _syncObj = new object();

		public LocalServiceAdapter()
		{
		}
        
        public bool Initialize()
        {
            lock (_syncObj)
            {
                logger.Info("Инициализация ...");

                // A second call on an initialized adapter logs a warning and still reports success
                // without rereading the parameters.
                if (State != ServiceStates.NotInitialized)
                {
                    logger.Warn("Уже инициализирован");
                    return true;
                }

                if (_configParams != null)
                {
                    string value = "";
                    if (_configParams.TryGetValue("InputDir", out value))
                    {
                        if (value != null) _inputCatalog = value;
                        else _inputCatalog = "";
                    }
                    // A missing key leaves the path at its current value. A folder that doesn't
                    // exist fails initialization with a fault event and leaves the state
                    // NotInitialized.
                    if (!Directory.Exists(_inputCatalog))
                    {
                        logger.Error("Ошибка инициализации. Не указан каталог входящих сообщений");
                        ServiceEventCaused(this, new FaultMessageEventArgs("Ошибка инициализации. Не указан каталог входящих сообщений", -1));
                        return false;
                    }

                    if (_configParams.TryGetValue("OutputDir", out value))
                    {
                        if (value != null) _outputCatalog = value;
                        else _outputCatalog = "";
                    }
                    if (!Directory.Exists(_outputCatalog))
                    {
                        logger.Error("Ошибка инициализации. Не указан каталог исходящих сообщений");
                        ServiceEventCaused(this, new FaultMessageEventArgs("Ошибка инициализации. Не указан каталог исходящих сообщений", -1));
                        return false;
                    }

                    if (_configParams.TryGetValue("CheckPeriod", out value))
                    {
                        // uint.Parse throws on text that isn't a non-negative number. A value
                        // below 5 falls back to 10, so "3" gives 10 seconds and "30" gives 30.
                        var period = uint.Parse(value);
                        if (period >= 5) _checkPeriod = period;
                        else _checkPeriod = 10;
                    }

                }

                _state = ServiceStates.Initialized;
                logger.Info("Инициализация завершена. InputCatalog: {0}; OutputCatalog: {1}; CheckPeriod: {2}", _inputCatalog, _outputCatalog, _checkPeriod);
                return true;
            }
        }

        public bool Start()
        {
            // Only an Initialized adapter starts the timer. An adapter that is starting or running
            // reports success; one that is stopping or uninitialized reports failure.
            if (State == ServiceStates.Initialized)
                return StartCheckServiceTimer();
            else if (State == ServiceStates.Starting || State == ServiceStates.Started)
                return true;
            else return false;
        }

       /// <summary>
       /// Writes the message body into the input folder as one file and reports the outcome through
       /// the return value and, on failure, a fault event. The header is required and the body must
       /// be non-empty. A name passed in Params under fileName is used as given.
       /// </summary>
       public bool SendMessage(EDMessageEventArgs edMsg)
        {
            if (State == ServiceStates.NotInitialized)
                return false;

            lock (_syncObj)
            {
                if (edMsg.Header == null)
                {
                    logger.Error("LocalServiceAdapter. Ошибка сохранения входящего сообщения. Внутренняя ошибка");
                    ServiceEventCaused(this, new FaultMessageEventArgs("Ошибка сохранения входящего сообщения. Внутренняя ошибка", -1));
                    return false;
                }

                logger.Info("LocalServiceAdapter. Получение сообщения. MessageType: {0}; EnvelopeId: {1}", edMsg.Header.MessageType, edMsg.Header.EnvelopeId);

                if (edMsg.MessageBody == null || edMsg.MessageBody.Length == 0)
                {
                    logger.Error("LocalServiceAdapter. Ошибка сохранения входящего сообщения {0}. Не указано тело входящего сообщения", edMsg.Header.MessageType);
                    ServiceEventCaused(this, new FaultMessageEventArgs(string.Format("Ошибка сохранения входящего сообщения {0}. Не указано тело входящего сообщения", edMsg.Header.MessageType), -1));
                    return false;
                }

                object fileName;
                // Without a supplied name, one is built from the message type with dots removed, a
                // dd-MM-yy-HH-mm-ss timestamp, the fixed part 001, and the EnvelopeId, or a new
                // GUID when that id is empty. For example, type A.B with envelope E gives
                // AB-<timestamp>-001-E.xml. The name is stored back into Params so the caller can
                // see where the file went.
                if (!edMsg.Params.TryGetValue("fileName", out fileName))
                {
                    string newFileName;
                    if (edMsg.Header != null && edMsg.Header.EnvelopeId.Length > 0)
                        newFileName = string.Format(@"{0}\{1}-{2}-001-{3}.xml", _inputCatalog, edMsg.Header.MessageType.Replace(".", ""), DateTime.Now.ToString("dd-MM-yy-HH-mm-ss"), edMsg.Header.EnvelopeId);
                    else newFileName = string.Format(@"{0}\{1}-001-{2}.xml", _inputCatalog, DateTime.Now.ToString("dd-MM-yy-HH-mm-ss"), System.Guid.NewGuid().ToString());
                    edMsg.Params.Add("fileName", newFileName);
                    fileName = newFileName;
                }

                try
                {
                    // WriteAllBytes overwrites an existing file of the same name; any IO failure
                    // becomes a fault event and false.
                    System.IO.File.WriteAllBytes(fileName.ToString(), edMsg.MessageBody);
                    logger.Info("LocalServiceAdapter. Сообщение {0} сохранено в файл {1}", edMsg.Header.MessageType, fileName);
                }
                catch (Exception ex)
                {
                    logger.Error("Ошибка сохранения входящего сообщения {0} в каталог {1}. {2}", edMsg.Header.MessageType, _inputCatalog, ex.Message);
                    ServiceEventCaused(this, new FaultMessageEventArgs(string.Format("Ошибка сохранения входящего сообщения {0} в каталог {1}", edMsg.Header.MessageType, _inputCatalog), -1, ex));
                    return false;
                }

            }

            return true;
        }


        public bool Stop()
        {
            // Stopping an adapter that isn't running does nothing and reports success.
            if (State != ServiceStates.Started && State != ServiceStates.Starting)
                return true;

            return StopCheckServiceTimer();
        }

        public bool Release()
        {
            lock (_syncObj)
            {
                if (State == ServiceStates.NotInitialized)
                    return true;

                // A started or stopping adapter must be stopped first; until then Release returns
                // false and changes nothing.
                if (State != ServiceStates.Initialized)
                    return false;

                // ConfigParams is emptied here, so the caller has to set it again before the next
                // Initialize, which otherwise refuses the missing folders.
                _configParams = new Dictionary<string, string>();
                _inputCatalog = "";
                _outputCatalog = "";
                _checkPeriod = 10;

                _state = ServiceStates.NotInitialized;
            }

            return true;
        }

        private bool StartCheckServiceTimer()
        {
            if (State == ServiceStates.Starting || State == ServiceStates.Started)
                return true;

            // Starting requires at least one ServiceEventCaused subscriber, because every poll
            // result and the start notice are delivered through it.
            if (State != ServiceStates.Initialized || ServiceEventCaused == null)
            {
                logger.Error("Не заданы параметры инициализации");
                return false;
            }

            _state = ServiceStates.Starting;

            if (_checkServiceTimer == null)
            {
                // Both the first tick and the interval equal the poll period, so with 10 seconds
                // the first poll runs 10000 ms after start.
                _checkServiceTimer = new Timer(new TimerCallback(CheckServiceTimerElapsed),
                    null, _checkPeriod * 1000, _checkPeriod * 1000);
            }

            _state = ServiceStates.Started;

            logger.Info("Опрос каталога исходящих сообщений начат. Опрашиваемый каталог: {0}. Период опроса: {1} секунд", _outputCatalog, _checkPeriod);
            var e = new SystemMessageEventArgs(string.Format("Опрос каталога исходящих сообщений начат. Опрашиваемый каталог: {0}. Период опроса: {1} секунд", _outputCatalog, _checkPeriod));
            ServiceEventCaused(this, e);
            return true;
        }

        private bool StopCheckServiceTimer()
        {
            if (State == ServiceStates.Initialized || State == ServiceStates.NotInitialized || State == ServiceStates.Stopping)
                return true;

            // Dispose(WaitHandle) signals the event once pending callbacks have finished. The wait
            // is capped at 10 seconds, after which the state returns to Initialized regardless.
            using (AutoResetEvent autoEvent = new AutoResetEvent(false))
            {
                // Stopping is set first so that a running pass sees the change before its next
                // file and returns.
                _state = ServiceStates.Stopping;
                var tCopy = _checkServiceTimer;
                // Clearing the field makes the next start build a new timer, while a running pass
                // keeps its own copy.
                _checkServiceTimer = null;
                tCopy.Dispose(autoEvent);
                autoEvent.WaitOne(10000);
                _state = ServiceStates.Initialized;
            }

            logger.Info("Опрос каталога исходящих сообщений завершен");
            var e = new SystemMessageEventArgs("Опрос каталога исходящих сообщений завершен");
            ServiceEventCaused(this, e);
            return true;
        }

        /// <summary>
        /// Timer callback. It pauses the timer for the whole pass so passes never overlap, and
        /// re-arms it in finally unless Stop has disposed it. Stop may do so at any moment, so the
        /// pass keeps its own reference to the timer.
        /// </summary>
        private void CheckServiceTimerElapsed(object state)
        {
            // A tick that arrives while the adapter isn't Started, or has no subscriber, returns
            // at once without touching the timer.
            if (State != ServiceStates.Started || ServiceEventCaused == null)
                return;

            var timer = _checkServiceTimer;
            try
            {
                if (timer != null)
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException) { }

            try
            {
                logger.Info("Начало опроса каталога исходящих сообщений");

                //Считываем входящие сообщения
                var xmlFilesList = Directory.GetFiles(_outputCatalog, "*.xml", SearchOption.TopDirectoryOnly).OrderBy(d => new FileInfo(d).CreationTime).ToArray();
                logger.Info("Количество входящих сообщений {0}", xmlFilesList.Length);

                EDHeader edHeader = null;
                byte[] fileBody = null;
                var msgText = "";
                var resXml = "";
                AdapterEventArgs eventArgs = null;

                foreach (var file in xmlFilesList)
                {
                    // Checked before each file, so Stop ends the pass between files rather than in
                    // the middle of one.
                    if (State != ServiceStates.Started || ServiceEventCaused == null)
                        return;

                    lock (_syncObj)
                    {
                        try
                        {
                            // A file that can't be read is reported and deleted, and the pass
                            // ends; the remaining files wait for the next tick.
                            fileBody = System.IO.File.ReadAllBytes(file);
                            msgText = Encoding.UTF8.GetString(fileBody);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Ошибка загрузки исходящего сообщения {0}. {1}", file, ex.Message);
                            ServiceEventCaused(this, new FaultMessageEventArgs(string.Format("Ошибка загрузки исходящего сообщения {0}", file), -1, ex));
                            try {System.IO.File.Delete(file);}catch(Exception){}
                            return;
                        }

                        try
                        {
                            logger.Info("Обработка входящего сообщения {0}", file);
                            XmlDocument msg = new XmlDocument();
                            // With a null XmlResolver, no external DTDs or entities are fetched
                            // while loading.
                            msg.XmlResolver = null;
                            msg.LoadXml(msgText);
                            // The header comes from the whole envelope and the payload is the
                            // inner XML of its Body. Any failure here moves the file to trash,
                            // reports it, and ends the pass.
                            edHeader = EDHeader.CreateFromEnvelope(msg);
                            edHeader.Order = 0;
                            GetDocumentFromEnvelope(msgText, out resXml);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Ошибка обработки исходящего сообщения {0}. {1}", file, ex.Message);
                            ServiceEventCaused(this, new FaultMessageEventArgs(string.Format("Ошибка обработки исходящего сообщения {0}", file), -1, ex));
                            var newName = SaveTrashMessage(file);
                            if (newName.Length > 0)
                            {
                                logger.Warn("Необработанное сообщение сохранено в {0}", newName);
                                ServiceEventCaused(this, new SystemMessageEventArgs(string.Format("Необработанное сообщение сохранено в {0}", newName)));
                            }
                            return;
                        }

                        eventArgs = new EDMessageEventArgs(Encoding.UTF8.GetBytes(resXml), edHeader);
                        // The handler's return value decides what happens to the file: true
                        // deletes it, false leaves it in place, so it is offered again on the next
                        // pass.
                        if (ServiceEventCaused(this, eventArgs))
                            File.Delete(file);

                        logger.Info("Исходящее сообщение {0} обработано. ProcessId {1}; EnvelopeId {2}; MsgType: {3}", file, edHeader.ProcId, edHeader.EnvelopeId, edHeader.MessageType);
                    }
                }
            
            }
            catch (Exception ex)
            {
                // Errors outside a single file's handling, such as a missing output folder or a
                // failed delete, are only logged; no fault event is raised.
                logger.Error("Ошибка обработки исходящих сообщений. {0}", ex.Message);
            }
            finally
            {
                try
                {
                    if (timer != null)
                        timer.Change(_checkPeriod * 1000, _checkPeriod * 1000);
                }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Returns the inner XML of the first Body element in the namespace named below, with true.
        /// It returns an empty string and false when no such Body exists or the text is empty. The
        /// pass ignores the return value, so an envelope without that Body is forwarded with an
        /// empty payload, while parse errors reach the caller and send the file to trash.
        /// </summary>
        private bool GetDocumentFromEnvelope(string msgBody, out string resXml)
        {
            resXml = "";
            if (msgBody.Length > 0)
            {
                try
                {
                    var sr = new StringReader(msgBody);
                    XmlReader tmpReader = XmlReader.Create(sr);
                    if (tmpReader.ReadToFollowing("Body", "http://www.w3.org/2001/06/soap-envelope"))
                    {
                        resXml = tmpReader.ReadInnerXml();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return false;
        }

        /// <summary>
        /// Перемещение файла в каталог trash
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Путь к каталогу назначения</returns>
        private string SaveTrashMessage(string fileName)
        {
            try
            {
                // The trash folder sits inside the output folder and is created when first needed.
                // The method returns this folder path, not the moved file's name.
                var trashDir = string.Format(@"{0}\trash", _outputCatalog);
                if (!Directory.Exists(trashDir))
                    Directory.CreateDirectory(trashDir);

                // A file of the same name already in trash is kept: the new one gets a GUID before
                // its name. A failed move is swallowed and the method returns an empty string.
                string newFileName = string.Format(@"{0}\{1}", trashDir, Path.GetFileName(fileName));
                if (File.Exists(newFileName))
                    newFileName = string.Format(@"{0}\{1}-{2}", trashDir, System.Guid.NewGuid().ToString(), Path.GetFileName(fileName));
                System.IO.File.Move(fileName, newFileName);
                return trashDir;
            }
            catch (Exception)
            {
            }

            return "";
        }

        public string InputCatalog
        {
            get { return _inputCatalog; }
        }

        public string OutputCatalog
        {
            get { return _outputCatalog; }
        }

        public uint CheckPeriod
        {
            get { return _checkPeriod; }
        }

        //Состояние службы 
        public ServiceStates State
        {
            get { return _state; }
        }

        //Дополнительные входные параметры
        public IDictionary<string, string> ConfigParams
        {
            get { return _configParams; }
            // Replacing the dictionary after Initialize has no effect until the adapter is
            // released and initialized again.
            set { _configParams = value; }
        }
    }
}
