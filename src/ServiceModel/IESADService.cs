using CALVELIA.LanneNex.Models;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Состояние адаптера
    /// </summary>
    public enum ServiceStates
    {
        NotInitialized,
        Initialized,
        Starting,
        Started,
        Stopping,
        Stopped
    }

    /// <summary>
    /// Обработчик событий адаптера. Результат - признак успешной обработки события
    /// </summary>
    public delegate bool ServiceEventHandler(IESADService sender, AdapterEventArgs eventArgs);

    /// <summary>
    /// Адаптер сервиса
    /// </summary>
    public interface IESADService
    {
        event ServiceEventHandler ServiceEventCaused;

        ServiceStates State { get; }

        bool Start();

        bool Stop();
    }

    /// <summary>
    /// Адаптер обмена сообщениями ЭД
    /// </summary>
    public interface IESADMessageService : IESADService
    {
        bool SendMessage(EDMessageEventArgs edMsg);
    }

    /// <summary>
    /// Адаптер чата
    /// </summary>
    public interface IESADChatService : IESADService
    {
        bool SendChatMessage(ChatMessageEventArgs chatMsg);
    }

    /// <summary>
    /// Адаптер истории сессий
    /// </summary>
    public interface IESADSessionService : IESADService
    {
        bool GetSessionHistory(string sessionID, out CALVELIASession session);
    }

    /// <summary>
    /// Адаптер информации о клиенте
    /// </summary>
    public interface IESADClientService : IESADService
    {
        bool GetComputerCode(out string computerCode);
    }
}
