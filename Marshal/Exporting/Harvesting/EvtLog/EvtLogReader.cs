/*
 * Reads events from the Application log of a local or remote machine and returns them as rows for
 * the harvester, one event for each call to Read. Each row has one column for each auto leaf of
 * the query element. The constructor numbers those leaves, opens an EventLogSession, and creates
 * an EventLogReader over the query string. Read advances to the next EventRecord, and GetValue
 * maps a leaf's ColumnName to a property of the current record, so Read must have returned true
 * before any value is meaningful. Dispose releases the record, the reader and the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.EvtLog
{
    public class EvtLogReader : HarvesterReader
    {
        private QueryElement _element;
        private string _queryString = null;
        private EventLogReader _logReader = null;
        private EventLogSession _session = null;
        private EventRecord _eventInstance = null;
        private Dictionary<string, QryData> _parentData = new Dictionary<string, QryData>();
        /// <summary>
        /// The key is the column ordinal, so the first auto leaf is column 0, the next is 1, and so
        /// on, matching the index that GetValue receives.
        /// </summary>
        private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();

        public EvtLogReader(QueryElement element, Dictionary<string, QryData> parentData, string queryString, string server, string domain, string user, string pwd, SessionAuthentication logOnType)
        {
            _element = element;
            _parentData = parentData;
            _queryString = queryString;
            // Add any of the child values
            foreach (Leaf l in _element.AutoLeaves())
            {
                // The current count serves as the next key, so the keys stay unique and follow the
                // order of AutoLeaves.
                _columnIdentifier.Add(_columnIdentifier.Count, l);
            }

            EventLogSession session = null;
            // Credentials are used only when both the user and the password are non-blank;
            // otherwise the session runs under the current identity.
            if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pwd))
            {
                using (System.Security.SecureString sspwd = new System.Security.SecureString())
                {
                    foreach (char c in pwd)
                    {
                        sspwd.AppendChar(c);
                    }
                    // The SecureString is made read-only before it is handed over, and it is
                    // disposed when the using block ends, right after the session is created.
                    sspwd.MakeReadOnly();
                    session = new EventLogSession(server, domain, user, sspwd, logOnType);
                }
            }
            else
            {
                session = new EventLogSession(server);
            }
            // The log name is fixed to Application; the server only chooses which machine's log is
            // read.
            EventLogQuery eventsQuery = new EventLogQuery("Application", PathType.LogName, queryString);
            // The session is kept in a field so that Dispose can release it along with the reader.
            eventsQuery.Session = _session = session;
            _logReader = new EventLogReader(eventsQuery);
        }

        public override int FieldCount
        {
            get { return _columnIdentifier.Count; }
        }

        public override bool Read()
        {
            // Disposes the previous record before it is replaced. ReadEvent returns null once the
            // results are exhausted, which makes Read return false.
            if (_eventInstance != null)
            {
                _eventInstance.Dispose();
            }
            _eventInstance = _logReader.ReadEvent();
            return (_eventInstance != null);
        }

        /// <summary>
        /// An unknown column name, or any exception such as a missing index or no current record,
        /// gives null. The display-name properties depend on provider metadata and may throw, so
        /// they return fallback text instead of null.
        /// </summary>
        public override object GetValue(int i)
        {
            try
            {
                switch (_columnIdentifier[i].ColumnName)
                {
                    case "ActivityId":
                        // The nullable Guid becomes its string form, and an absent id stays null.
                        return (_eventInstance.ActivityId == null) ? null : _eventInstance.ActivityId.ToString();
                    case "ContainerLog":
                        // ContainerLog exists only on EventLogRecord, so a failed cast falls
                        // through to the outer catch and gives null.
                        return ((EventLogRecord)_eventInstance).ContainerLog;
                    case "Description":
                        try
                        {
                            return _eventInstance.FormatDescription();
                        }
                        catch (Exception)
                        {
                            return "Could not format event description.";
                        }
                    case "Id":
                        return _eventInstance.Id;
                    case "Keywords":
                        return _eventInstance.Keywords;
                    case "KeywordsDisplayNames":
                        try
                        {
                            // Two keyword names "A" and "B" become "A, B".
                            return string.Join(", ", _eventInstance.KeywordsDisplayNames);
                        }
                        catch (Exception)
                        {
                            return "Could not retrieve event property value.";
                        }
                    case "Level":
                        return _eventInstance.Level;
                    case "LevelDisplayName":
                        try
                        {
                            return _eventInstance.LevelDisplayName;
                        }
                        catch (Exception)
                        {
                            return "Could not retrieve event property value.";
                        }
                    case "LogName":
                        return _eventInstance.LogName;
                    case "MachineName":
                        return _eventInstance.MachineName;
                    case "OpCode":
                        return _eventInstance.Opcode;
                    case "OpCodeDisplayName":
                        try
                        {
                            return _eventInstance.OpcodeDisplayName;
                        }
                        catch (Exception)
                        {
                            return "Could not retrieve event property value.";
                        }
                    case "ProcessId":
                        return _eventInstance.ProcessId;
                    case "ProviderId":
                        return (_eventInstance.ProviderId == null) ? null : _eventInstance.ProviderId.ToString();
                    case "ProviderName":
                        return _eventInstance.ProviderName;
                    case "RecordId":
                        return _eventInstance.RecordId;
                    case "RelatedActivityId":
                        return (_eventInstance.RelatedActivityId == null) ? null : _eventInstance.RelatedActivityId.ToString();
                    case "Task":
                        return _eventInstance.Task;
                    case "TaskDisplayName":
                        try
                        {
                            return _eventInstance.TaskDisplayName;
                        }
                        catch (Exception)
                        {
                            return "Could not retrieve event property value.";
                        }
                    case "TimeCreated":
                        return _eventInstance.TimeCreated;
                    case "UserId":
                        return _eventInstance.UserId;
                    case "Version":
                        return _eventInstance.Version;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public override int GetValues(object[] values)
        {
            // Fills every slot of the caller's array and returns its length; a slot with no mapped
            // leaf is null because of GetValue's catch.
            for (int i=0; i<values.Length; i++)
            {
                values[i] = GetValue(i);
            }
            return values.Length;
        }

        /// <summary>
        /// Clears each field so a second call disposes nothing twice.
        /// </summary>
        public override void Dispose()
        {
            // Releases objects in the reverse order of their creation: the current record first,
            // then the reader, then the session it was built on.
            if (_eventInstance != null)
            {
                _eventInstance.Dispose();
                _eventInstance = null;
            }
            if (_logReader != null)
            {
                _logReader.Dispose();
                _logReader = null;
            }
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
        }
    }
}
