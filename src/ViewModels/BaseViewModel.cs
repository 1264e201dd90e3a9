using System.Collections.ObjectModel;

namespace CALVELIA.LanneNex.ViewModels
{
    /// <summary>
    /// Базовая модель для окон (typename)ViewModel
    /// </summary>
    public class BaseViewModel : NotificationObject
    {
        private ObservableCollection<TextDelegateCommand> _commandList = new ObservableCollection<TextDelegateCommand>();

        /// <summary>
        /// Возвращает список команд, в которых есть русское их описание и группировка по уровню привилегий
        /// </summary>
        public ObservableCollection<TextDelegateCommand> CommandList
        {
            get
            {
                // GetCommandList runs on every read and replaces the field. The base version
                // returns a new empty collection, so each read hands bindings a new instance.
                _commandList = GetCommandList();
                return _commandList;
            }
        }

        /// <summary>
        /// Возвращает список команд, в которых есть русское их описание и группировка по уровню привилегий
        /// </summary>
        protected virtual ObservableCollection<TextDelegateCommand> GetCommandList()
        {
            return new ObservableCollection<TextDelegateCommand>();
        }
    }
}
