/*
 * Plain data holder for a recorded scheduled-task event, with no database mapping attributes; its
 * table ID and event date may be null.
 */
using System;

namespace Express_Core.Models
{
    public class ScheduledTaskRecordedEvent
    {
        public int ScheduledTaskRecordedEventId { get; set; }

        public long? TableId { get; set; }

        public string TableName { get; set; }

        public string EventDescription { get; set; }

        public DateTime? EventDate { get; set; }

        public ScheduledTaskRecordedEvent()
        { }
    }
}
