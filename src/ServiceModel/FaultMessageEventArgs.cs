using System;
using System.Linq;
using System.Text;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Класс, описывающий сообщений об ошибках сервиса
    /// </summary>
    public class FaultMessageEventArgs : AdapterEventArgs
    {
        #region Поля
        /// <summary>
        /// Код ошибки
        /// </summary>
        private int _errorCode;

        /// <summary>
        /// Внутреннее исключение
        /// </summary>
        private Exception _innerException;

        #endregion
        #region Конструкторы

        /// <summary>
        /// Конструктор сообщения об ошибке
        /// </summary>
        /// <param name="msg">Текст сообщения</param>
        /// <param name="errorCode">Код ошибки</param>
        /// <param name="ex">Вложенное исключение</param>
        public FaultMessageEventArgs(string msg, int errorCode = -1, Exception ex = null)
            : base(msg)
        {
            _errorCode = errorCode;
            _innerException = ex;
        }

        /// <summary>
        /// Конструктор сообщения об ошибке
        /// </summary>
        /// <param name="msg">Текст сообщения</param>
        /// <param name="errorCode">Код ошибки</param>
        public FaultMessageEventArgs(string msg, int errorCode)
            : this(msg, errorCode, null)
        {
        }

        #endregion

        #region Свойства
        /// <summary>
        /// Код ошибки
        /// </summary>
        public int ErrorCode
        {
            get
            {
                return _errorCode;
            }
            set
            {
                _errorCode = value;
            }
        }

        /// <summary>
        /// Вложенное исключение
        /// </summary>
        public Exception InnerException
        {
            get
            {
                return _innerException;
            }
            set
            {
                _innerException = value;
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
            // Example: "<01.02.2024 13:05:09> [ошибка] Код: 42 Connection failed".
            return new StringBuilder(this.EventTime.ToString("<dd.MM.yyyy HH:mm:ss>"))
                .Append(" [ошибка] ")
                .Append("Код: ")
                .Append(this.ErrorCode.ToString())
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
            StringBuilder strRes = new StringBuilder(
                "[сообщение лога] {")
                .Append("\r\n\tВремя: ")
                .Append(this.EventTime.ToString("dd.MM.yyyy HH:mm:ss"))
                .Append("\r\n\tТип: ").Append("сообщение об ошибке")
                .Append("\r\n\tКод ошибки: ").Append(this.ErrorCode.ToString())
                .Append("\r\n\tТекст: ").Append(this.Msg);

            // Walks the whole InnerException chain, one line per level, outermost first; a null
            // inner exception adds no lines.
            Exception inner = _innerException;
            while (inner != null)
            {
                strRes.Append("\r\n\tИсключение ").Append(inner.GetType().Name).Append(": ").Append(inner.Message);
                inner = inner.InnerException;
            }   
            strRes.Append("\r\n}");
            return strRes.ToString();
        }
        #endregion
    }
}
