using CALVELIA.LanneNex.Models;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Класс, описывающий сообщение из чата
    /// </summary>
    public class ChatMessageEventArgs : AdapterEventArgs
    {
        #region Поля
        /// <summary>
        /// Сообщение в чате
        /// </summary>
        private ChatMessage _chatMsg;
        #endregion

        #region Конструкторы
        /// <summary>
        /// Конструктор сообщения чата
        /// </summary>
        /// <param name="chatMsg">Сообщение</param>
        public ChatMessageEventArgs(ChatMessage chatMsg)
            : base("")
        {
            this._chatMsg = chatMsg;
        }
        #endregion

        #region Свойства
        /// <summary>
        /// Сообщение в чате
        /// </summary>
        public ChatMessage ChatMsg
        {
            get
            {
                return this._chatMsg;
            }
            set
            {
                this._chatMsg = value;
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
            // Chat events produce no log text; both string forms are empty.
            return "";
        }
        /// <summary>
        /// Полная строковая запись
        /// </summary>
        /// <returns></returns>
        public override string ToLongString()
        {
            return "";
        }
        #endregion
    }
}
