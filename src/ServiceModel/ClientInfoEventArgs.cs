using CALVELIA.LanneNex.Models;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Carries client info only; it has no message text and both log strings are empty, so it
    /// produces no log content.
    /// </summary>
    public class ClientInfoEventArgs : AdapterEventArgs
    {
        #region Поля
        private ClientInfo _clientInfo;
        #endregion

        #region Конструкторы

        /// <summary>
        /// Конструктор сообщения с информацией о клиенте
        /// </summary>
        /// <param name="client">Информация о клиенте</param>
        public ClientInfoEventArgs(ClientInfo client)
            : base("")
        {
            this._clientInfo = client;
        }
        #endregion

        #region Свойства
        public ClientInfo ClientInfo
        {
            get { return this._clientInfo; }
        }
        #endregion

        #region Методы

        /// <summary>
        /// Короткая строковая запись
        /// </summary>
        /// <returns></returns>
        public override string ToShortString()
        {
            // Empty by design of this type; loggers get an empty line for it.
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
