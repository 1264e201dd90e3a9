/*
 * Tracks exchange sessions for the sessions pane. OnMessageReceived finds the session by ID in
 * _createdSessions, or creates it, using the service's stored history when that is available. It
 * then queues the UI change on the window dispatcher: either adding the new SessionViewModel to
 * SessionList, or adding the message to the existing session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CALVELIA.LanneNex.Models;
using CALVELIA.LanneNex.ServiceModel;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace CALVELIA.LanneNex.ViewModels
{
    public class AdapterSessionsViewModel : ActivableViewModel
    {
        private IESADSessionService _sessionAdapter;
        private ObservableCollection<SessionViewModel> _sessionList = new ObservableCollection<SessionViewModel>();
        /// <summary>
        /// Every session created, kept on the message thread and searched there: SessionList
        /// changes only on the window thread and lacks a session whose add is still queued.
        /// </summary>
        private List<SessionViewModel> _createdSessions = new List<SessionViewModel>();
        /// <summary>
        /// Dispatcher of the thread that owns SessionList. Every change to that list, and to
        /// sessions already created, is queued through it.
        /// </summary>
        private Dispatcher _windowDispatcher;

        public AdapterSessionsViewModel(Dispatcher windowDispatcher)
        {
            _windowDispatcher = windowDispatcher;
        }

        public IESADSessionService SessionAdapter
        {
            get
            {
                return _sessionAdapter;
            }
            internal set
            {
                _sessionAdapter = value;
            }
        }

        public ObservableCollection<SessionViewModel> SessionList
        {
            get
            {
                return _sessionList;
            }
            set
            {
                this._sessionList = value;
                RaisePropertyChanged(() => SessionList);
            }
        }

        protected override void SetIsActive(bool val)
        {
            base.SetIsActive(val);
        }

        internal void OnMessageReceived(EDMessageEventArgs eventArgs)
        {
            // Messages without a header, or whose session ID is not exactly 36 characters long,
            // are ignored.
            if (eventArgs.Header != null && eventArgs.Header.SessionID.Length == 36)
            {
                SessionViewModel sessionVM =
                    _createdSessions
                        .FirstOrDefault(svm => svm.Session.SessionID == eventArgs.Header.SessionID);

                //если сессии нет, создаем ее, беря историю из базы
                if (sessionVM == null)
                {
                    CALVELIASession session;

                    // Falls back to a session built from the message header when no service is set
                    // or the history lookup returns false.
                    if (_sessionAdapter != null && _sessionAdapter.GetSessionHistory(eventArgs.Header.SessionID, out session))
                    {
                        sessionVM = new SessionViewModel(session);
                    }
                    else
                    {
                        sessionVM = new SessionViewModel(new CALVELIASession(eventArgs.Header));
                    }

                    // The add is queued, so SessionList does not contain the new session until the
                    // dispatcher runs it; _createdSessions does at once.
                    _createdSessions.Add(sessionVM);
                    _windowDispatcher.BeginInvoke((Action<SessionViewModel>)delegate(SessionViewModel svm)
                    {
                        // SessionList is read when the queued delegate runs, so a list assigned
                        // through the setter in the meantime receives the add.
                        SessionList.Add(svm);
                    }, sessionVM);

                }
                else
                {
                    _windowDispatcher.BeginInvoke((Action)delegate
                    {
                        // The message is built now but added on the window thread, so it is
                        // applied after any earlier queued add of its session.
                        sessionVM.AddMessage(new CALVELIAMessage(eventArgs.Header));
                    });
                }
            }
        }
    }
}
