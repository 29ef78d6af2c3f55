/*
 * A plain time zone record holding a numeric id, a string id, a display name, a region and an
 * optional daylight-saving flag.
 */
using System;

namespace Express_Core.Models
{
    public class TimeZone
    {
        public int TimeZoneId { get; set; }
        public string TimeZoneIdstring { get; set; }
        public string DisplayName { get; set; }
        public Boolean? SupportsDst { get; set; }
        public string Region { get; set; }

    }
}
