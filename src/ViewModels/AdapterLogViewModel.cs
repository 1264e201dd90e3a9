/*
 * Backs the adapter log pane. Every adapter event passed to OnMessageReceived is appended to a
 * list capped at 2000 entries. Two flags record faults and incoming messages that arrived while
 * the pane was inactive, and are cleared when it becomes active. The constructor attaches clear,
 * copy and save handlers to the shared log commands and builds per-instance search commands for a
 * LogSearchViewModel. Searching moves SelectedEvent forward or backward by matching the search
 * text against each entry's formatted time and message. Copy and save turn entries into text with
 * ToShortString.
 */
using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.ServiceModel;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace CALVELIA.LanneNex.ViewModels
{
    public class AdapterLogViewModel : ActivableViewModel
    {
        /// <summary>
        /// The current selection: the search commands start from it and move it, and copy uses it.
        /// </summary>
        private AdapterEventArgs _selectedEvent;
        private LogSearchViewModel _searchViewModel;
        private ObservableCollection<AdapterEventArgs> _messagesList = new ObservableCollection<AdapterEventArgs>();
        private bool _isFaultReceived = false;
        private bool _isMessageReceived = false;

        /// <summary>
        /// Upper bound on MessagesList, enforced by CompressMessageList after each add.
        /// </summary>
        private const uint _maxLogSize = 2000;

        public AdapterLogViewModel()
        {
            //команды
            AdapterCommands.ClearLogCommand.Delegate(OnClear);
            AdapterCommands.LogCopyCommand.Delegate(OnCopyLog, CanCopyLog);
            AdapterCommands.LogSaveCommand.Delegate(OnSaveLog, CanSaveLog);

            //команда для поиска
            _searchViewModel = new LogSearchViewModel();
            // Search commands are created per instance rather than shared, and they take this view
            // model's handlers directly.
            _searchViewModel.NextMatchCommand = new TextDelegateCommand(OnNextSearchMatch, CanNextSearchMatch,
                "LogNextMatch", (uint)AdapterCommands.CommandGroups.AppCommands,
                "Следующее", "Следующее совпадение", "", "");

            _searchViewModel.PrevMatchCommand = new TextDelegateCommand(OnPrevSearchMatch, CanPrevSearchMatch,
                "LogPrevMatch", (uint)AdapterCommands.CommandGroups.AppCommands,
                "Предыдущее", "Предыдущее совпадение", "", "");

            _searchViewModel.ClearSearchCommand = new TextDelegateCommand(OnClearSearch, CanClearSearch,
                "LogClearSearch", (uint)AdapterCommands.CommandGroups.AppCommands,
                "Очистить", "Очистить поле поиска");
        }

        public ObservableCollection<AdapterEventArgs> MessagesList
        {
            get
            {
                return this._messagesList;
            }
        }

        public AdapterEventArgs SelectedEvent
        {
            get { return _selectedEvent; }
            set
            {
                if (value != _selectedEvent)
                {
                    _selectedEvent = value;
                    RaisePropertyChanged(() => SelectedEvent);
                }
            }
        }

        public LogSearchViewModel SearchViewModel
        {
            get { return _searchViewModel; }
            set
            {
                if (value != _searchViewModel)
                {
                    _searchViewModel = value;
                    RaisePropertyChanged(() => SearchViewModel);
                }
            }
        }

        //увидомления
        public bool IsFaultReceived
        {
            get { return _isFaultReceived; }
            set
            {
                if (value != _isFaultReceived)
                {
                    _isFaultReceived = value;
                    RaisePropertyChanged(() => IsFaultReceived);
                }
            }
        }
        public bool IsMessageReceived
        {
            get { return _isMessageReceived; }
            set
            {
                if (value != _isMessageReceived)
                {
                    _isMessageReceived = value;
                    RaisePropertyChanged(() => IsMessageReceived);
                }
            }
        }

        private void OnClear(object param)
        {
            MessagesList.Clear();
        }

        protected override void SetIsActive(bool val)
        {
            if (val)
            {
                // Becoming active counts as having seen the new entries, so both notification
                // flags are reset.
                IsFaultReceived = false;
                IsMessageReceived = false;
            }

            base.SetIsActive(val);
        }

        internal void OnMessageReceived(AdapterEventArgs eventArgs)
        {
            _messagesList.Add(eventArgs);

            // Flags are raised only while the pane is inactive. A fault sets only the fault flag.
            // An ED message sets the message flag only when its header marks it as incoming.
            if (eventArgs is FaultMessageEventArgs && !IsActive)
            {
                IsFaultReceived = true;
            }
            else if (eventArgs is EDMessageEventArgs &&
                !IsActive &&
                (eventArgs as EDMessageEventArgs).Header.IsIn )
            {
                IsMessageReceived = true;
            }

            // Trimming after the add keeps the newest entries. For example, a 2001st entry causes
            // index 0, the oldest, to be removed.
            CompressMessageList();
        }

        private void CompressMessageList()
        {
            // Removes from the front until the count is back at the limit. This is normally a
            // single removal, since the list grows by one entry at a time.
            while (MessagesList.Count > _maxLogSize)
            {
                MessagesList.RemoveAt(0);
            }
        }

        #region Команды связанные с окном ЛОГ-а

        /// <summary>
        /// Forward search from the selected entry. A non-null parameter skips the current entry so
        /// repeated presses advance; with null the current entry can match again. With no selection
        /// the search starts at 0. Time text is checked first, then Msg, both case-sensitive only when
        /// MatchCase is set. If nothing matches, the selection is left unchanged.
        /// </summary>
        public void OnNextSearchMatch(object parameter)
        {
            // Requires at least two characters of search text, the same rule the command's enabled
            // check applies.
            if (!CanNextSearchMatch(null))
            {
                return;
            }

            bool matchCase = _searchViewModel.MatchCase;
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The index is -1 when nothing is selected or when the selected entry is no longer in
            // the list, for example after it was trimmed away.
            int currEventIdx = _messagesList.IndexOf(_selectedEvent);

            if (currEventIdx < 0)
            {
                currEventIdx = 0;
            }
            else if (parameter != null)
            {
                // Example: with entries 0 to 4 and entry 2 selected, a press with a non-null
                // parameter starts at 3, while a null parameter checks 2 again first.
                currEventIdx++;
            }

            while (currEventIdx < _messagesList.Count)
            {
                // The time is formatted day first with a 24-hour clock, so a clock time typed by
                // the user can match it.
                if (this._messagesList[currEventIdx].EventTime.ToString("dd.MM.yyyy HH:mm:ss").IndexOf(_searchViewModel.SearchingText, comparison) >= 0)
                {
                    SelectedEvent = this._messagesList[currEventIdx];
                    return;
                }
                else if (_messagesList[currEventIdx].Msg.IndexOf(_searchViewModel.SearchingText, comparison) >= 0)
                {
                    SelectedEvent = this._messagesList[currEventIdx];
                    return;
                }

                currEventIdx++;
            }
        }

        public void OnPrevSearchMatch(object parameter)
        {
            if (!CanPrevSearchMatch(null))
            {
                return;
            }

            bool matchCase = _searchViewModel.MatchCase;
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int currEventIdx = _messagesList.IndexOf(_selectedEvent);

            // Unlike the forward search, the backward search always steps off the selected entry,
            // whatever the parameter. With no selection it starts at the last entry.
            if (currEventIdx < 0)
            {
                currEventIdx = _messagesList.Count - 1;
            }
            else
            {
                currEventIdx--;
            }

            // Example: with entry 0 selected the index becomes -1, so the loop does not run and
            // the selection stays as it is.
            while (currEventIdx >= 0)
            {
                if (this._messagesList[currEventIdx].EventTime.ToString("dd.MM.yyyy HH:mm:ss").IndexOf(_searchViewModel.SearchingText, comparison) >= 0)
                {
                    SelectedEvent = this._messagesList[currEventIdx];
                    return;
                }
                else if (_messagesList[currEventIdx].Msg.IndexOf(this._searchViewModel.SearchingText, comparison) >= 0)
                {
                    SelectedEvent = this._messagesList[currEventIdx];
                    return;
                }

                currEventIdx--;
            }
        }

        public void OnClearSearch(object parameter)
        {
            if (!CanClearSearch(null))
            {
                return;
            }

            // Clearing the selection as well means the next search starts from the first entry
            // going forward, or from the last going back.
            _searchViewModel.SearchingText = "";
            SelectedEvent = null;
        }

        public bool CanNextSearchMatch(object parameter)
        {
            // Both search directions need at least two characters, while clearing needs only one.
            return (this._searchViewModel != null && _searchViewModel.SearchingText.Length >= 2);
        }

        public bool CanPrevSearchMatch(object parameter)
        {
            return (this._searchViewModel != null && _searchViewModel.SearchingText.Length >= 2);
        }

        public bool CanClearSearch(object parameter)
        {
            return (this._searchViewModel != null && _searchViewModel.SearchingText.Length > 0);
        }

        public void OnCopyLog(object parameter)
        {
            if (!CanCopyLog(null))
            {
                return;
            }

            // Copies the short text form, which is the same form each line of a saved log uses.
            Clipboard.SetText(SelectedEvent.ToShortString());
        }

        public bool CanCopyLog(object parameter)
        {
            return (SelectedEvent != null);
        }

        public void OnSaveLog(object parameter)
        {
            if (!CanSaveLog(null))
            {
                return;
            }

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.AddExtension = true;
            sfd.DefaultExt = "log";
            // The suggested file name is the current local time as year, month, day, an
            // underscore, then hours, minutes and seconds.
            sfd.FileName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            sfd.Filter = @"Файл логирования(*.log)|*.log";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                string fileName = sfd.FileName;
                StringBuilder msg = new StringBuilder();
                byte[] toSave = null;

                try
                {
                    // FileMode.Create makes a new file or truncates an existing one, so the chosen
                    // file is overwritten.
                    using (FileStream fs = File.Open(fileName, FileMode.Create, FileAccess.Write))
                    {
                        foreach (var adArgs in MessagesList)
                        {
                            msg.Clear();
                            msg.Append(adArgs.ToShortString()).Append("\r\n");
                            // Each line is encoded to UTF-8 on its own and ends with CRLF.
                            // GetBytes emits no byte-order mark.
                            toSave = Encoding.UTF8.GetBytes(msg.ToString());
                            fs.Write(toSave, 0, toSave.Length);
                        }
                    }

                    MessageBox.Show(string.Format("Лог сохранен в файл {0}", fileName), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                catch (Exception e)
                {
                    MessageBox.Show(string.Format("Ошибка записи в файл {0}\r\n{1}", fileName, e.Message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        public bool CanSaveLog(object parameter)
        {
            // Saving is offered only when at least one entry exists.
            return (this.MessagesList.Count > 0);
        }

        #endregion
    }
}
