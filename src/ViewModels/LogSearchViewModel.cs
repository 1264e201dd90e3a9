/*
 * Holds the log search state (the search text, the match-case flag and the current event) and
 * supplies the search toolbar commands. NextMatchCommand, PrevMatchCommand and ClearSearchCommand
 * are assigned from outside. Typing text longer than two characters clears CurrentEvent and runs
 * NextMatchCommand straight away.
 */
using System;
using System.Collections.ObjectModel;

namespace CALVELIA.LanneNex.ViewModels
{
    public class LogSearchViewModel: BaseViewModel
    {
        private string _searchingText = string.Empty;
        private bool _matchCase;

        public bool MatchCase
        {
            get
            {
                return _matchCase;
            }
            set
            {
                if (_matchCase != value)
                {
                    _matchCase = value;
                    RaisePropertyChanged(() => MatchCase);
                }
            }
        }

        /// <summary>
        /// Cleared by SearchingText before an automatic search runs.
        /// </summary>
        public ServiceModel.AdapterEventArgs CurrentEvent { get; internal set; }

        public string SearchingText
        {
            get
            {
                return _searchingText;
            }
            set
            {
                if (_searchingText != value)
                {
                    _searchingText = value;
                    // The search runs only from three characters: "ab" only stores the text, while
                    // "abc" clears CurrentEvent and runs NextMatchCommand before the property
                    // change is raised.
                    if (_searchingText.Length > 2 && NextMatchCommand != null)
                    {
                        CurrentEvent = null;
                        NextMatchCommand.Execute(null);
                    }
                    RaisePropertyChanged(() => SearchingText);
                }
            }
        }

        public TextDelegateCommand NextMatchCommand { get; set; }
        public TextDelegateCommand PrevMatchCommand { get; set; }
        public TextDelegateCommand ClearSearchCommand { get; set; }

        /// <summary>
        /// The shared checkable command is set up again with this view's name, text and current
        /// MatchCase on every call, then followed by a separator and the three search commands.
        /// </summary>
        protected override ObservableCollection<TextDelegateCommand> GetCommandList()
        {
            ObservableCollection<TextDelegateCommand> result = new ObservableCollection<TextDelegateCommand>();

            CheckableDelegateCommand cmd = null;
            cmd = AdapterCommands.CheckableCommand;
            cmd.Name = "MatchCaseChecked";
            cmd.Text = "Учитывать регистр";
            cmd.CommandTooltip = "Учитывать регистр символов при поиске";
            cmd.IsChecked = this.MatchCase;
            cmd.Delegate(OnCheckableCommand);
            result.Add(cmd);

            result.Add(AdapterCommands.SeparatorCommand);
            result.Add(this.NextMatchCommand);
            result.Add(this.PrevMatchCommand);
            result.Add(this.ClearSearchCommand);

            return result;
        }

        /// <summary>
        /// Acts only when the parameter is a CheckableDelegateCommand named "MatchCaseChecked", and
        /// copies its checked state into MatchCase.
        /// </summary>
        private void OnCheckableCommand(object parameter)
        {
            if (parameter == null)
            {
                return;
            }
            CheckableDelegateCommand cmd = parameter as CheckableDelegateCommand;
            if (cmd == null)
            {
                return;
            }
            if (cmd.Name == "MatchCaseChecked")
            {
                this.MatchCase = cmd.IsChecked;
            }
        }

    }

}
