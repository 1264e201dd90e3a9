using System;
using System.Collections.Generic;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Базовый класс для аргументов события
    /// </summary>
    public abstract class AdapterEventArgs : EventArgs
    {
        #region Поля

        /// <summary>
        /// Время события
        /// </summary>
        private DateTime _eventTime = DateTime.Now;

        /// <summary>
        /// Текст сообщения
        /// </summary>
        private string _msg = "";
        
        /// <summary>
        /// Коллекция дополнительных параметров
        /// </summary>
        private Dictionary<String, Object> _params = new Dictionary<string, object>();

        #endregion

        #region Конструкторы

        /// <summary>
        /// Базовый конструктор для создания аргументов события
        /// </summary>
        /// <param name="msg">Текст</param>
        protected AdapterEventArgs(string msg)
            : base()
        {
            // EventTime is taken from the field initializer at construction, before this body
            // runs, so it records creation time unless later overwritten.
            _msg = msg;
        }

        #endregion

        #region Свойства

        /// <summary>
        /// Время события
        /// </summary>
        public DateTime EventTime
        {
            get { return _eventTime; }
            set { _eventTime = value; }
        }

        /// <summary>
        /// Сообщение
        /// </summary>
        public string Msg
        {
            get { return _msg; }
            set { _msg = value; }
        }

        /// <summary>
        /// Доп параметры
        /// </summary>
        public Dictionary<String, Object> Params
        {
            // Read-only reference, but the dictionary itself is mutable; callers add parameters to
            // it directly.
            get { return _params; }
        }
        #endregion

        #region Методы
        /// <summary>
        /// Строковое представление короткой версии лога
        /// </summary>
        /// <returns>Строка</returns>
        public abstract string ToShortString();

        /// <summary>
        /// Строковое представление полной версии лога
        /// </summary>
        /// <returns>Строка</returns>
        public abstract string ToLongString();
        #endregion
    }
}
