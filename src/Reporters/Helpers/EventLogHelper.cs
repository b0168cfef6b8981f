/*
 * Reads the System and Application event logs through an XPath query and returns the events of
 * the last given number of days, newest first, at most maxEvents in all. It needs Windows' event
 * log reader; elsewhere the call throws and the caller logs it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Diagnostics.Models;

namespace Diagnostics.Reporters.Helpers
{
    internal static class EventLogHelper
    {
        public static IEnumerable<EventLogModel> GetEventLogs(string query, uint days, uint maxEvents)
        {
            var since = DateTime.Now.AddDays(-days);
            var events = new List<Tuple<DateTime, EventLogModel>>();
            foreach (var logName in new[] { "System", "Application" })
            {
                var eventLogQuery = new EventLogQuery(logName, PathType.LogName, query) { ReverseDirection = true };
                using (var reader = new EventLogReader(eventLogQuery))
                {
                    // Read newest first, so the first event older than the limit ends this log, and
                    // no log gives more than maxEvents.
                    for (var read = 0; read < maxEvents; read++)
                    {
                        using (var record = reader.ReadEvent())
                        {
                            if (record == null || record.TimeCreated < since)
                            {
                                break;
                            }
                            events.Add(Tuple.Create(record.TimeCreated ?? DateTime.MinValue, new EventLogModel(record.LevelDisplayName, record.TimeCreated, record.ProviderName, record.Id, record.FormatDescription())));
                        }
                    }
                }
            }
            return events.OrderByDescending(e => e.Item1).Take((int)maxEvents).Select(e => e.Item2).ToList();
        }
    }
}
