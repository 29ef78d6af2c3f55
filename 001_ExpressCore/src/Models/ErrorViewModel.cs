/*
 * View model for the error page, which shows the request ID only when one is set.
 */
using System;

namespace Express_Core.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !String.IsNullOrEmpty(RequestId);
    }
}
