/*
 * Wraps a ClientInfo for binding. The parameterless constructor supplies an empty one, and
 * assigning a different instance raises a change notification.
 */
using CALVELIA.LanneNex.Models;

namespace CALVELIA.LanneNex.ViewModels
{
    public class ClientInfoViewModel : BaseViewModel
    {
        private ClientInfo _clientInfo;

        public ClientInfoViewModel(ClientInfo clientInfo)
        {
            _clientInfo = clientInfo;
        }

        public ClientInfoViewModel()
        {
            _clientInfo = new ClientInfo();
        }

        public ClientInfo ClientInfo
        {
            get 
            { 
                return _clientInfo; 
            }
            set
            {
                if (value != _clientInfo)
                {
                    _clientInfo = value;
                    RaisePropertyChanged(() => ClientInfo);
                }
            }
        }
    }
}
