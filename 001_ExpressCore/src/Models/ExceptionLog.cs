/*
 * Plain data holder for one logged exception: when it happened, in which function, and its source,
 * message, stack trace and inner exception.
 */
using System;

namespace Express_Core.Models
{
    public class ExceptionLog
    {
        public int ExceptionLogId { get; set; }
        public DateTime ExceptionDate { get; set; }
        public string Function { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string InnerException { get; set; }
    }
}
