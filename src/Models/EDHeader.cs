using System;
using System.Xml;
using System.Xml.Serialization;
using CALVELIA.LanneNex.Helpers;

namespace CALVELIA.LanneNex.Models
{
    /// <summary>
    /// Структура заголовочной информации
    /// </summary>
    [XmlRoot("Header")]
    public class EDHeader
    {
        /// <summary>
        /// Конструктор. Очищает выделенные структуры от старых данных. Должен применяться, когда нужно создать новый документ
        /// </summary>
        public EDHeader() { Clear(); }

        #region Свойства

        /// <summary>
        /// Версия заголовка. Для пилотного внедрения, равна "1.0"
        /// </summary>
        public string InterfaceVersion { get; set; }

        /// <summary>
        /// Идентификатор сессии.
        /// </summary>
        public string SessionID { get; set; }

        /// <summary>
        /// Идентификатор в истории отправленных/принятых сообений.
        /// </summary>
        public int HistoryId { get; set; }

        /// <summary>
        /// Тип информационного сообщения согласно справочнику R023. Задается внешной системой при ее настройке.
        /// Примеры для тестирования: ED0 - декларирование импорт, EDA1 - пакет документов к ДТ,  ED5D - справка о расчетах, ED6- электронная копии документа.
        /// </summary>
        public string MessageType { get; set; }

        /// <summary>
        /// Дата и время отправки/получения сообщения  
        /// </summary>
        public DateTime ActionDate { get; set; }

        /// <summary>
        /// Идентификатор конверта. Предполагается, что формат 1) «ИДОТПРАВИТЕЛЯ-НомерКонверта» 2) по правилам Таможенного союза
        /// </summary>
        public string EnvelopeId { get; set; }

        /// <summary>
        /// Идентификатор инициирующего конверта. Заполняется при ответе на сообщение.
        /// </summary>
        public string InitialEnvelopeId { get; set; }

        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Идентификатор процесса обработки сообщения (справка о расчетах). Идентифицирует запрос для синхронного режима работы, когда адресат конверта дает ответ немедленно, в процессе обработки сообщения.
        /// </summary>
        public string ProcId { get; set; }

        /// <summary>
        /// Порядок обработки. «0 – предварительный»,  «2 – фактический», «1 – повторный», «3 – уточнение», «4 – рекомендация – ответ»
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Not set by Clear or CreateFromEnvelope, so it stays false unless a caller sets it.
        /// </summary>
        public bool IsHaveBody { get; set; }

        /// <summary>
        /// Получен или отправлен пакет сообщений внутри системы
        /// </summary>
        public bool IsInternal { get; set; }

        /// <summary>
        /// Обработка исходящего пакета
        /// </summary>
        public bool IsOut { get { return Order == 0 || Order == 3; /* 0-первичная, 3-корректировка */ } }

        /// <summary>
        /// Обработка входящего пакета
        /// </summary>
        public bool IsIn { get { return Order == 4 || Order == 1; /* 4-рекомендация-ответ, 1-квитанция повторная */ } }

        /// <summary>
        /// Данные по пользователю (участнику обмена) информационного сообщения, кому или от кого оно пришло
        /// </summary>
        public EDUserInfo UserInfo { get; set; }
        #endregion

        /// <summary>
        /// Очистка структуры и заполнение нулями и пустыми строками
        /// </summary>
        private void Clear()
        {
            // XmlSerializer creates instances through the parameterless constructor, so fields
            // missing from the XML keep these defaults.
            InterfaceVersion = "1.0";
            SessionID = "";
            MessageType = "";
            // Local time when the object is created, not the time the message was sent or
            // received.
            ActionDate = DateTime.Now;
            EnvelopeId = "";
            InitialEnvelopeId = "";
            DocumentId = "";
            ProcId = "";
            // With Order 0 a new header counts as outgoing (IsOut is true). Order 2 counts as
            // neither outgoing nor incoming.
            Order = 0;
            // CreateFromEnvelope writes into UserInfo directly, so it must never be null after
            // construction.
            UserInfo = new EDUserInfo();
            HistoryId = -1;
        }

        /// <summary>
        /// Создание заголовка на основе строки XML в кодировке UTF-8
        /// </summary>
        /// <param name="xmlString">Строка XML</param>
        /// <returns>Десериализованный объект Заголовка или null, при ошибке</returns>
        public static EDHeader CreateHeaderFromXml(string xmlString)
        {
            EDHeader header = null;
            try
            {
                // Any exception is swallowed and null is returned, so callers must check for null.
                header = SerializationHelper.DeserializeFromXml<EDHeader>(xmlString);
            }
            catch (Exception)
            {
            }
            return header;
        }

        /// <summary>
        /// Преобразование заголовка в строку XML в кодировке UTF-8
        /// </summary>
        /// <param name="header">Структура заголовка</param>
        /// <returns>Строка XML</returns>
        public static string CreateXmlFromHeader(EDHeader header)
        {
            string xmlString = null;
            try
            {
                // Any exception is swallowed and null is returned, so callers must check for null.
                xmlString = SerializationHelper.SerializeToXml<EDHeader>(header);
            }
            catch (Exception)
            {
            }
            return xmlString;
        }

        /// <summary>
        /// Создание объекта заголовка из конвертапакета
        /// </summary>
        /// <param name="msg">Пакет документов</param>
        /// <returns>Объекта заголовка</returns>
        public static EDHeader CreateFromEnvelope(XmlDocument msg)
        {
            // Order, DocumentId, HistoryId and ActionDate are not read from the envelope. They
            // keep their constructor defaults, so ActionDate is the parse time.
            EDHeader result = new EDHeader();
            // Queries match on these namespace URIs, including their version parts. Elements in
            // any other namespace URI are not found.
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(msg.NameTable);
            // Добавление необходимых для поиска пространств имен
            namespaceManager.AddNamespace("env", "http://www.w3.org/2001/06/soap-envelope");
            namespaceManager.AddNamespace("app", "urn:customs.ru:Envelope:ApplicationInf:1.0");
            namespaceManager.AddNamespace("roi", "urn:customs.ru:Envelope:RoutingInf:1.0");
            namespaceManager.AddNamespace("edhead", "urn:customs.ru:Envelope:EDHeader:2.0");
            namespaceManager.AddNamespace("cat_ru", "urn:customs.ru:CommonAggregateTypes:5.8.0");
            // msg must have a root element. The leading // means the first Envelope anywhere in
            // the document is used.
            XmlElement EnvelopeNode = msg.DocumentElement.SelectSingleNode("//env:Envelope", namespaceManager) as XmlElement;
            if (EnvelopeNode == null)
            {
                // All checks in this method throw ApplicationException, not ServiceException.
                throw new ApplicationException("Не найден тэг Envelope");
            }

            #region Инициация настройки приложения
            XmlElement tmp = EnvelopeNode.SelectSingleNode("env:Header/app:ApplicationInf/app:SoftVersion", namespaceManager) as XmlElement;
            if (tmp == null)
            {
                throw new ApplicationException("Не найден тэг SoftVersion");
            }
            // The value must contain exactly one '/'. For example, "A/B" gives AlbumVersion "A"
            // and the second part is dropped, while "A" or "A/B/C" throws.
            string[] SoftInfo = tmp.InnerText.Split(new char[] { '/' });
            if (SoftInfo.Length == 2)
            {
                result.UserInfo.AlbumVersion = SoftInfo[0];
            }
            else
            {
                throw new ApplicationException("Неверное значение в информации о версии альбома форматов");
            }
            #endregion

            tmp = EnvelopeNode.SelectSingleNode("env:Header/roi:RoutingInf/roi:EnvelopeID", namespaceManager) as XmlElement;
            if (tmp == null)
            {
                throw new ApplicationException("Не найден тэг EnvelopeID");
            }
            // Only the length is checked. Any content with 32 or more characters passes, for
            // example a 36-character hyphenated GUID.
            if (tmp.InnerText.Length < 32)
            {
                throw new ApplicationException("Тэг EnvelopeID имеет неверное значение");
            }
            result.EnvelopeId = tmp.InnerText;

            // This element is optional. If it is absent, InitialEnvelopeId stays empty.
            tmp = EnvelopeNode.SelectSingleNode("env:Header/roi:RoutingInf/roi:InitialEnvelopeID", namespaceManager) as XmlElement;
            if (tmp != null)
            {
                result.InitialEnvelopeId = tmp.InnerText;
            }

            tmp = EnvelopeNode.SelectSingleNode("env:Header/edhead:EDHeader/edhead:MessageType", namespaceManager) as XmlElement;
            if (tmp == null)
            {
                throw new ApplicationException("Не найден тэг MessageType");
            }
            result.MessageType = tmp.InnerText;

            // The element name is matched exactly as spelled here.
            tmp = EnvelopeNode.SelectSingleNode("env:Header/edhead:EDHeader/edhead:ProccessID", namespaceManager) as XmlElement;
            if (tmp != null)
            {
                result.ProcId = tmp.InnerText;
                result.SessionID = "";
            }

            #region Отправитель
            tmp = EnvelopeNode.SelectSingleNode("env:Header/edhead:EDHeader/edhead:ParticipantID", namespaceManager) as XmlElement;
            if (tmp == null)
            {
                throw new ApplicationException("Не найден тэг ParticipantID");
            }
            result.UserInfo.ParticipantID = tmp.InnerText;

            // If both receiver and sender customs are present, the receiver code wins.
            tmp = EnvelopeNode.SelectSingleNode("env:Header/edhead:EDHeader/edhead:ReceiverCustoms/edhead:CustomsCode", namespaceManager) as XmlElement;
            if (tmp == null)
            {
                tmp = EnvelopeNode.SelectSingleNode("env:Header/edhead:EDHeader/edhead:SenderCustoms/edhead:CustomsCode", namespaceManager) as XmlElement;
                if (tmp == null)
                {
                    throw new ApplicationException("Не найден тэг CustomsCode");
                }
            }
            result.UserInfo.CustomsCode = tmp.InnerText;

            // The leading // makes this search the whole document rather than only under the
            // customs element. The first ExchType in document order is used.
            tmp = (tmp.ParentNode as XmlElement).SelectSingleNode("//edhead:ExchType", namespaceManager) as XmlElement;
            if (tmp == null)
            {
                throw new ApplicationException("Не найден тэг ExchType");
            }
            result.UserInfo.ExchType = tmp.InnerText;
            #endregion

            // Body only has to exist. Its content is not read here.
            tmp = msg.SelectSingleNode("//env:Body", namespaceManager) as XmlElement;
            if (tmp == null)
            {
                throw new ApplicationException("Не найден тэг Body");
            }
            return result;
        }
    }
}
