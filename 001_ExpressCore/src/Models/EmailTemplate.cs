/*
 * Plain data holder for an email template: its name, subject, body, flags and an optional account.
 */
using System;

namespace Express_Core.Models
{
    public class EmailTemplate
    {
        public int EmailTemplateId { get; set; }
        public string Name { get; set; }
        public string Subject { get; set; }
        public string Template { get; set; }
        public Nullable<int> AccountId { get; set; }
        public string Flags { get; set; }
    }
}
