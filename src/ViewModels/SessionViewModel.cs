/*
 * Wraps one session and its message history for display. AddMessage merges a message into the
 * history and then reassigns Session, so bindings to Session and SessionHistory refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CALVELIA.LanneNex.Models;

namespace CALVELIA.LanneNex.ViewModels
{
    public class SessionViewModel : BaseViewModel
    {
        private CALVELIASession _session;

        public SessionViewModel(CALVELIASession session)
        {
            _session = session;
        }

        public CALVELIASession Session
        {
            get
            {
                return _session;
            }
            set
            {
                _session = value;
                RaisePropertyChanged(() => Session);
                // Raised even when the same instance is assigned, which AddMessage relies on to
                // refresh the history view.
                RaisePropertyChanged(() => SessionHistory);
            }
        }

        public IList<CALVELIAMessage> SessionHistory
        {
            get
            {
                if (_session != null)
                {
                    return _session.HistoryList;
                }
                // Null when no session is set.
                return null;
            }
        }

        internal void AddMessage(CALVELIAMessage edMsg)
        {
            if (_session != null)
            {
                CALVELIAMessage currMsg =
                    _session.HistoryList.FirstOrDefault(m => m.EnvelopeID == edMsg.EnvelopeID);

                if (currMsg != null)
                {
                    // A message already present, matched by EnvelopeID, only has its Order
                    // updated. Its position and the session's LastActionDate stay unchanged.
                    currMsg.Order = edMsg.Order;
                }
                else
                {
                    _session.HistoryList.Add(edMsg);
                    // Keeps the history in ascending HistoryID order. For example, IDs 3 and 7
                    // plus a new 5 give 3, 5, 7.
                    _session.HistoryList.Sort((m1, m2) => m1.HistoryID.CompareTo(m2.HistoryID));

                    //обновляем метку времени сессии
                    _session.LastActionDate = edMsg.Date;
                }

                //для переключения приаттаченного к станице контрола
                Session = _session;
            }
        }
    }
}
