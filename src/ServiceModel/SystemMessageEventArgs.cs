using System.Linq;
using System.Text;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Класс, описывающий системное сообщения сервиса
    /// </summary>
    public class SystemMessageEventArgs : AdapterEventArgs
    {
        #region Конструкторы

        /// <summary>
        /// Конструктор сообщения сервиса
        /// </summary>
        /// <param name="swMessage">Текст сообщения</param>
        public SystemMessageEventArgs(string swMessage)
            : base(swMessage)
        {
        }
        #endregion

        #region Методы

        /// <summary>
        /// Короткая строковая запись
        /// </summary>
        /// <returns></returns>
        public override string ToShortString()
        {
            // Angle brackets are literal characters inside the format, so the result looks like
            // "<01.02.2024 13:05:09> [системное] text".
            return new StringBuilder(this.EventTime.ToString("<dd.MM.yyyy HH:mm:ss>"))
                .Append(" [системное] ")
                .Append(this.Msg)
                .ToString();
        }
        /// <summary>
        /// Полная строковая запись
        /// </summary>
        /// <returns></returns>
        public override string ToLongString()
        {
            // The long form is a multi-line block with CRLF line breaks and tab-indented fields,
            // shared by all event kinds.
            return new StringBuilder("[сообщение лога] {")
                .Append("\r\n\tВремя: ").Append(this.EventTime.ToString("dd.MM.yyyy HH:mm:ss"))
                .Append("\r\n\tТип: ").Append("системное")
                .Append("\r\n\tТекст: ").Append(this.Msg)
                .Append("\r\n}")
                .ToString();
        }
        #endregion
    }
}
