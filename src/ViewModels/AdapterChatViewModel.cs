/*
 * Holds the chat pane's state: received and sent messages, the text being typed, and an unread
 * flag. Incoming messages arrive through OnMessageReceived and are appended. Sending goes through
 * the shared SendChatCommand, whose handlers this class installs, and passes the typed text to the
 * service set in ChatAdapter. LogToChat lets a log entry be pasted into the typed text before it
 * is sent.
 */
using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.ServiceModel;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace CALVELIA.LanneNex.ViewModels
{
    public class AdapterChatViewModel : ActivableViewModel
    {
        private bool _isChatReceived = false;
        private IESADChatService _chatAdapter;
        private ObservableCollection<ChatMessage> _messagesList = new ObservableCollection<ChatMessage>();
        private string _editingText = "";

        public AdapterChatViewModel()
        {
            // Pushes OnSend and CanSend onto the shared static command, so the instance that
            // registered last handles it.
            AdapterCommands.SendChatCommand.Delegate(OnSend, CanSend);
        }

        public ObservableCollection<ChatMessage> MessagesList
        {
            get
            {
                return this._messagesList;
            }
        }
        public string EditingText
        {
            get { return _editingText; }
            set
            {
                if (value != _editingText)
                {
                    _editingText = value;
                    RaisePropertyChanged(() => EditingText);
                }
            }
        }

        public bool IsChatReceived
        {
            get { return _isChatReceived; }
            set
            {
                if (value != _isChatReceived)
                {
                    _isChatReceived = value;
                    RaisePropertyChanged(() => IsChatReceived);
                }
            }
        }

        public IESADChatService ChatAdapter
        {
            get
            {
                return _chatAdapter;
            }
            internal set
            {
                _chatAdapter = value;
            }
        }

        protected override void SetIsActive(bool val)
        {
            if (val)
            {
                // Becoming active counts as having read the messages, so the unread flag is
                // cleared.
                IsChatReceived = false;
            }

            base.SetIsActive(val);
        }

        internal void OnMessageReceived(ChatMessageEventArgs chatArgs)
        {
            // Events without a message are ignored, and the unread flag is set only while the pane
            // is inactive.
            if (chatArgs.ChatMsg != null)
            {
                _messagesList.Add(chatArgs.ChatMsg);
                if (!IsActive)
                {
                    IsChatReceived = true;
                }
            }
        }

        private void OnSend(object param)
        {
            if (_chatAdapter == null)
            {
                return;
            }

            // The outgoing message carries the fixed sender name, FromType 1 and the local time,
            // day first with a 24-hour clock.
            ChatMessageEventArgs chatArgs =
                new ChatMessageEventArgs(new ChatMessage()
                {
                    FromName = "Клиент",
                    FromType = 1,
                    FromTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                    Message = EditingText
                });

            // On failure an error box is shown and the typed text is kept. Only on success is the
            // box cleared and the message added to the list.
            if (!_chatAdapter.SendChatMessage(chatArgs))
            {
                MessageBox.Show("Ошибка отпраки сообщения в чат", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            EditingText = "";
            MessagesList.Add(chatArgs.ChatMsg);
        }

        private bool CanSend(object param)
        {
            // Sending is allowed in any adapter state except Stopped. The typed text is not
            // checked.
            return (this._chatAdapter != null && this._chatAdapter.State != ServiceStates.Stopped);
        }

        internal void LogToChat(AdapterEventArgs args)
        {
            if (args != null)
            {
                // The entry's long form is appended to what is already typed, with no separator
                // added. A null entry changes nothing.
                EditingText += args.ToLongString();
            }
        }
    }
}
