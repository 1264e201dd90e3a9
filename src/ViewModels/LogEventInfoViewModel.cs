/*
 * Turns one adapter event into display text for the log: a title with the event time and a type
 * label, the message text, and a list of detail lines. The labels come from a static dictionary
 * keyed by exact runtime type. Fault and ED events get header and file details drawn from their
 * header or their Params dictionary. A null event produces empty strings and an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALVELIA.LanneNex.ServiceModel;
using CALVELIA.LanneNex.Models;

namespace CALVELIA.LanneNex.ViewModels
{
    public class LogEventInfoViewModel: BaseViewModel
    {
        /// <summary>
        /// Keyed by exact runtime type, because the lookup uses GetType(); a type that is not
        /// listed gets the unknown label.
        /// </summary>
        private static Dictionary<Type, string> _eventTypeDictionary;

        private AdapterEventArgs _eventArgs;

        static LogEventInfoViewModel()
        {
            _eventTypeDictionary = new Dictionary<Type, string>();
            _eventTypeDictionary[typeof(SystemMessageEventArgs)] = "Системное сообщение";
            _eventTypeDictionary[typeof(FaultMessageEventArgs)] = "Сообщение об ошибке";
            _eventTypeDictionary[typeof(EDMessageEventArgs)] = "Сообщение ЭД";
        }

        public LogEventInfoViewModel(AdapterEventArgs eventArgs)
        {
            _eventArgs = eventArgs;
        }

        public string InfoTitle
        {
            get
            {
                // TryGetValue sets the out value to null when the key is missing, so the default
                // label has to be assigned again on failure.
                string eventType = "Неизвестный тип сообщения";
                StringBuilder sb = new StringBuilder();
                if (_eventArgs != null)
                {
                    if (!_eventTypeDictionary.TryGetValue(_eventArgs.GetType(), out eventType))
                    {
                        eventType = "Неизвестный тип сообщения";
                    }
                    // The title is the time in day.month.year and 24-hour format, then four
                    // spaces, then the label.
                    sb.Append(_eventArgs.EventTime.ToString("dd.MM.yyyy HH:mm:ss"))
                        .Append("    ")
                        .Append(eventType);
                }
                return sb.ToString();
            }
        }

        public string InfoMessage
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (_eventArgs != null)
                {
                    sb.Append(_eventArgs.Msg);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// The list is rebuilt on every read and is not cached.
        /// </summary>
        public IList<string> InfoList
        { 
            get
            {
                return GetEventInfoList();
            }
        }

        private IList<string> GetEventInfoList()
        {
            IList<string> resultList = new List<string>();
            if (_eventArgs != null)
            {
                // Fault events are checked first, so the ED branch runs only for events that are
                // not FaultMessageEventArgs; other event types produce an empty list.
                if (_eventArgs is FaultMessageEventArgs)
                {
                    FaultMessageEventArgs args = _eventArgs as FaultMessageEventArgs;
                    resultList.Add("Информация об ошибке");
                    resultList.Add(string.Format("Код ошибки: {0}", args.ErrorCode));
                    Exception innerEx = args.InnerException;
                    // Walks the chain starting from args.InnerException and adds one line per
                    // nested exception, giving its type name and message.
                    while (innerEx != null)
                    {
                        resultList.Add(string.Format("Исключение {0}: {1}", innerEx.GetType().Name, innerEx.Message));
                        innerEx = innerEx.InnerException;
                    }
                    EDHeader header = null;
                    string fileName = null;
                    object objVal = null;
                    // For faults, the ED header is read from Params under "messageHeader"; a value
                    // that is not an EDHeader is ignored.
                    if (args.Params.TryGetValue("messageHeader", out objVal))
                    {
                        header = objVal as EDHeader;
                        if (header != null)
                        {
                            resultList.Add("Информация о сообщении ЭД");
                            resultList.Add(string.Format("Тип сообщения: {0}", header.MessageType));
                            if (header.IsOut)
                            {
                                resultList.Add("Направление: Исходящее");
                            }
                            else
                            {
                                resultList.Add("Направление: Входящее");
                            }
                            resultList.Add(string.Format("ID сообщения: {0}", header.EnvelopeId));
                            resultList.Add(string.Format("Ссылается на ID: {0}", header.InitialEnvelopeId));
                            resultList.Add(string.Format("ID процесса декл-я: {0}", header.ProcId));
                            if (header.UserInfo != null)
                            {
                                resultList.Add(string.Format("Код участника ВЭД: {0}", header.UserInfo.ParticipantID));
                                resultList.Add(string.Format("Альбом форматов: {0}", header.UserInfo.AlbumVersion));
                                resultList.Add(string.Format("Код ТО: {0}", header.UserInfo.CustomsCode));
                            }
                        }
                    }
                    // A fileName entry that is not a string is skipped without adding a line.
                    if (args.Params.TryGetValue("fileName", out objVal))
                    {
                        fileName = objVal as string;
                        if (fileName != null)
                        {
                            resultList.Add(string.Format("Файл в каталоге обмена: {0}", fileName));
                        }
                    }
                }
                else if (_eventArgs is EDMessageEventArgs)
                {
                    EDMessageEventArgs args = _eventArgs as EDMessageEventArgs;
                    EDHeader header = null;
                    string fileName = null;
                    object objVal = null;
                    // For ED events, the header comes from the Header property instead of Params;
                    // the lines that follow match the fault branch.
                    if ((header = args.Header) != null)
                    {
                        resultList.Add("Информация о сообщении ЭД");
                        resultList.Add(string.Format("Тип сообщения: {0}", header.MessageType));
                        if (header.IsOut)
                        {
                            resultList.Add("Направление: Исходящее");
                        }
                        else
                        {
                            resultList.Add("Направление: Входящее");
                        }
                        resultList.Add(string.Format("ID сообщения: {0}", header.EnvelopeId));
                        resultList.Add(string.Format("Ссылается на ID: {0}", header.InitialEnvelopeId));
                        resultList.Add(string.Format("ID процесса декл-я: {0}", header.ProcId));
                        if (header.UserInfo != null)
                        {
                            resultList.Add(string.Format("Код участника ВЭД: {0}", header.UserInfo.ParticipantID));
                            resultList.Add(string.Format("Альбом форматов: {0}", header.UserInfo.AlbumVersion));
                            resultList.Add(string.Format("Код ТО: {0}", header.UserInfo.CustomsCode));
                        }
                    }
                    if (args.Params.TryGetValue("fileName", out objVal))
                    {
                        fileName = objVal as string;
                        if (fileName != null)
                        {
                            resultList.Add(string.Format("Файл в каталоге обмена: {0}", fileName));
                        }   
                    }
                }
            }
            return resultList;
        }
    }
}
