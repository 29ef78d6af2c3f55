/*
 * Sends rule notifications by email over SMTP. ExecuteAction either builds a subject, body and
 * recipient list from the action's parameters or, when there are no parameters, sends a credential
 * test. Send delivers one message with settings read from configuration and reports failure as
 * text. The recipient-list helpers convert between profiles and a '|'-separated address string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Express_Core;
using Express_Core.Models;
using Express_Core_Interfaces;
using static Express_Core_Interfaces.Interfaces;
using RedefineImpossible;
using System.Net;
using System.Net.Mail;

namespace Express_Core_Rules
{
    public class SendEmail : IActionRule
    {
        public void ExecuteAction(MessageRuleResult result, long actionid)
        {
            List<RuleActionParameterValue> actionParams = RuleActionParameterValue.LoadAllByRuleActionID(actionid);

            List<UserProfile> plist = new List<UserProfile>();
            string title = string.Empty;
            string body = result.Message;
            // With no parameters, the incoming message text is used as the address to look up, and
            // that single recipient receives a fixed test subject and body.
            if (actionParams.Count == 0)
            {
                //do test msg
                UserProfile sentTo = UserProfile.FindEmail(body);
                plist.Add(sentTo);
                title = "SMTP Credential Test";
                body = "Success";
            }
            else
            {
                foreach (RuleActionParameterValue actionParam in actionParams)
                {
                    if (actionParam.RuleActionParameterID == 1)
                    {
                        title = actionParam.Value;
                    }
                    if (actionParam.RuleActionParameterID == 2)
                    {
                        // Parameter 2 is put in front of the current body with four spaces between
                        // them, so each repeat of it prepends again.
                        body = actionParam.Value + "    " + body;
                    }
                    if (actionParam.RuleActionParameterID == 3)
                    {
                        // Parameter 3 replaces the whole recipient list rather than adding to it.
                        plist = DecodeRecipientList(actionParam.Value);
                    }

                }
            }

            string failure = null;
            foreach (UserProfile user in plist)
            {
                // A null profile from the lookup would throw here, which stops delivery to the
                // remaining recipients. A failed send is thrown once every recipient was tried.
                string sent = Send(user.Email, title, body);
                if (sent != "Success")
                {
                    // Only the last failure text is kept and then thrown.
                    failure = sent;
                }
            }
            if (failure != null)
            {
                throw new Exception(failure);
            }

        }

        /// <summary>
        /// Catches every exception, including a bad port or SSL setting, and returns it as text
        /// starting with "Failed to send email."; callers must compare the result against
        /// "Success".
        /// </summary>
        public static string Send(string recipientemail, string subject, string message)
        {
            try
            {
                string SMTPHost = ConfigData.AppSettings("SMTPHost");
                string SMTPPort = ConfigData.AppSettings("SMTPPort");
                string SMTPPassword = ConfigData.AppSettings("SMTPPassword");
                string SMTPUser = ConfigData.AppSettings("SMTPUser");
                string SMTPFromName = ConfigData.AppSettings("SMTPFromName");
                string SMTPUseSSL = ConfigData.AppSettings("SMTPUseSSL");
                string SMTPFromEmail = ConfigData.AppSettings("SMTPFromEmail");

                using SmtpClient client = new SmtpClient(SMTPHost);
                client.Port = Convert.ToInt32(SMTPPort);
                client.Credentials = new NetworkCredential(SMTPUser, SMTPPassword);

                using MailMessage mailMessage = new MailMessage();
                mailMessage.From = new MailAddress(SMTPFromEmail, SMTPFromName);
                mailMessage.To.Add(new MailAddress(recipientemail));
                mailMessage.Subject = subject;
                mailMessage.Body = message;
                // The body is sent as HTML, so any markup in the rule text is rendered.
                mailMessage.IsBodyHtml = true;

                // Convert.ToBoolean accepts only "true" or "false" in any case; other values throw
                // and end up as a failure string.
                if (Convert.ToBoolean(SMTPUseSSL))
                {
                    client.EnableSsl = true;
                }
                else
                {
                    client.EnableSsl = false;
                }


                client.Send(mailMessage);
                return "Success";
            }
            catch (Exception ex)
            {
                return "Failed to send email. " + ex?.ToString();
            }
        }

        public static List<UserProfile> DecodeRecipientList(string recipientlist)
        {
            List<UserProfile> ulist = new List<UserProfile>();
            // StringSplitOptions.None keeps empty entries, so "a||b" gives three lookups, the
            // middle one for an empty string.
            string[] urstrings = recipientlist.Split("|", StringSplitOptions.None);
            foreach (string urstring in urstrings)
            {
                ulist.Add(UserProfile.FindEmail(urstring));
            }
            return ulist;
        }

        /// <summary>
        /// Joins the emails with '|' and no trailing separator; for example a, b and c give
        /// "a|b|c", which is the format DecodeRecipientList reads back.
        /// </summary>
        public static string EncodeRecipientList(List<UserProfile> userList)
        {
            string retvalue = string.Empty;
            foreach (UserProfile u in userList)
            {
                if (u != userList.LastOrDefault())
                {
                    retvalue = retvalue + u.Email + "|";
                }
                else
                {
                    retvalue = retvalue + u.Email;
                }
            }
            return retvalue;
        }
    }
}
