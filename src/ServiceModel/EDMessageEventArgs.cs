/*
 * Event arguments for a log entry about an electronic document message, carrying the raw message
 * body and its EDHeader alongside the base time and text. The byte-array constructor derives the
 * message text from the header's Order, while the string constructor takes the text as given and
 * leaves the body null. ToShortString and ToLongString then render a one-line and a multi-line log
 * form from the same header fields.
 */
using System;
using System.Linq;
using System.Text;
using CALVELIA.LanneNex.Models;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Класс, описывающий информационные сообщения по процессу обработки 
    /// электронного документа
    /// </summary>
    public class EDMessageEventArgs : AdapterEventArgs
    {
        #region Поля
        /// <summary>
        /// Тело сообщения сервиса
        /// </summary>
        private byte[] _messageBody;

        /// <summary>
        /// Служебная информацция по передаваеиому сообщения
        /// </summary>
        private EDHeader _header;
        #endregion

        #region Конструкторы
        /// <summary>
        /// Конструктор сообщения сервиса
        /// </summary>
        /// <param name="messageBody">Тело сообщения</param>
        /// <param name="header">Заголовок</param>
        public EDMessageEventArgs(byte[] messageBody, EDHeader header)
            : base("")
        {
            // The array reference is stored as passed, so later changes to the caller's array show
            // through MessageBody.
            this._header = header;
            this._messageBody = messageBody;

            // Msg stays empty unless the header matches one of the two Order groups below; a null
            // header or any other Order, such as 2, leaves the base constructor's empty text in
            // place.
            string strMsg = "";

            // Order 1 or 4 selects the text reporting a received message, 0 or 3 the text
            // reporting a sent one; both embed the header's MessageType and EnvelopeId.
            if ((header != null) && ((header.Order == 1) || (header.Order == 4)))
                strMsg = String.Format("Получено сообщение из ТС. Тип сообщения: {0}. Идентификатор: {1}",
                    header.MessageType, header.EnvelopeId);
            else
                if ((header != null) && ((header.Order == 0) || (header.Order == 3)))
                     strMsg = String.Format("Сообщение отправлено в ТС. Тип сообщения: {0}. Идентификатор: {1}",
                        header.MessageType, header.EnvelopeId);
            // Assigned through the Msg property because the base constructor has already stored an
            // empty string.
            Msg = strMsg;
        }

        /// <summary>
        /// Конструктор сообщения сервиса
        /// </summary>
        /// <param name="msg">Текст сообщения</param>
        /// <param name="header">Заголовок</param>
        public EDMessageEventArgs(string msg, EDHeader header)
            : base(msg)
        {
            this._header = header;
            // A text-only event has no body, so MessageBody reads null until something assigns it.
            this._messageBody = null;
        }
        #endregion

        #region Свойства
        /// <summary>
        /// Тело сообщения
        /// </summary>
        public byte[] MessageBody
        {
            get
            {
                return this._messageBody;
            }
            set
            {
                this._messageBody = value;
            }
        }

        /// <summary>
        /// Заголовок
        /// </summary>
        public EDHeader Header
        {
            // Read-only, so the header is fixed at construction, unlike MessageBody, which has a
            // setter.
            get
            {
                return this._header;
            }
        }
        #endregion

        #region Методы

        /// <summary>
        /// Короткая строковая запись
        /// </summary>
        /// <returns></returns>
        public override string ToShortString()
        {
            // Events built with a null header leave the header fields empty here and in
            // ToLongString.
            return new StringBuilder(this.EventTime.ToString("<dd.MM.yyyy HH:mm:ss>"))
                .Append(" [ЭД] ")
                .Append(Header?.MessageType)
                .Append(" ")
                .Append(Header?.EnvelopeId)
                .Append(" ")
                .Append(this.Msg)
                .ToString();
        }
        /// <summary>
        /// Полная строковая запись
        /// </summary>
        /// <returns></returns>
        public override string ToLongString()
        {
            // Builds a brace-wrapped block with one tab-indented field per CRLF-separated line;
            // the type field is always the fixed ЭД label, and ActionDate uses the same day-first
            // 24-hour format as the event time.
            return new StringBuilder(
                "[сообщение лога] {")
                .Append("\r\n\tВремя: ").Append(this.EventTime.ToString("dd.MM.yyyy HH:mm:ss"))
                .Append("\r\n\tТип: ").Append("ЭД")
                .Append("\r\n\tТекст: ").Append(this.Msg)
                .Append("\r\n\tMessageType: ").Append(this.Header?.MessageType)
                .Append("\r\n\tEnvelopeID: ").Append(this.Header?.EnvelopeId)
                .Append("\r\n\tInitialEnvelopeID: ").Append(this.Header?.InitialEnvelopeId)
                .Append("\r\n\tActionDate: ").Append(this.Header?.ActionDate.ToString("dd.MM.yyyy HH:mm:ss"))
                .Append("\r\n\tProcessID: ").Append(this.Header?.ProcId)
                .Append("\r\n\tSessionID: ").Append(this.Header?.SessionID)
                .Append("\r\n}")
                .ToString();
        }
        #endregion
    }
}
