/*
 * Builds one event log row with Level, Date and Time, Source, Event ID and Message columns; the
 * date column is tagged as DateTime and the message column wraps long words.
 */
using Diagnostics.Attributes;
using System;
using System.ComponentModel.DataAnnotations;

namespace Diagnostics.Models
{
    class EventLogModel : BaseTableModel, IEntityTableModel
    {
        [Header("Level")]
        public string Level { get; }

        [Header("Date and Time")]
        [DataType(DataType.DateTime)]
        public string TimeCreated { get; }

        [Header("Source")]
        public string ProviderName { get; }

        [Header("Event ID")]
        public int Id { get; }

        [Header("Message")]
        [WrapWord]
        public string Message { get; }

        public bool bUseHeaders { get; }

        public EventLogModel(string level, DateTime? timeCreated, string providerName, int id, string message)
        {
            Level = level;
            // A missing time becomes an empty string rather than null, so the cell is always text;
            // a present one is formatted by DateTime's culture-dependent ToString.
            if (timeCreated.HasValue)
            {
                TimeCreated = timeCreated.ToString();
            }
            else
            {
                TimeCreated = string.Empty;
            }
            ProviderName = providerName;
            Id = id;
            Message = message;
            bUseHeaders = true;
        }
    }
}
