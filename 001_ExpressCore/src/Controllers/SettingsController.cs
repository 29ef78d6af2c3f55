/*
 * Handles an authenticated settings area: saving mail and plugin settings, sending a message
 * through the rules engine, running database statements, and installing a certificate.
 * SettingsEdit writes each posted form value to app settings, then stops plugins and restarts them
 * only when the posted flag is "true". SendEmail fills a MessageRuleResult from the caller's Email
 * claim, asks RulesEngine for an action rule and runs it, returning a message naming the stage
 * that threw. SQLQuery sends statements starting with "select" to a query that renders a table and
 * everything else to a non-query call. CertUpload stores the uploaded file and a JSON descriptor
 * for it under the root path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Express_Core.Models;
using System.Data;
using Express_Core_Interfaces;
using Microsoft.Extensions.Configuration;
using static Express_Core_Interfaces.Interfaces;
using Newtonsoft.Json;
using RedefineImpossible;

namespace Express_Core.Controllers
{
    public class SettingsController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }

        [Authorize]
        public ActionResult SettingsEdit(IFormCollection collection)
        {
            ConfigData.SetAppSettings("SMTPHost", collection["SMTPHost"].ToString());
            ConfigData.SetAppSettings("SMTPPort", collection["SMTPPort"].ToString());
            ConfigData.SetAppSettings("SMTPUser", collection["SMTPUser"].ToString());
            ConfigData.SetAppSettings("SMTPPassword", collection["SMTPPassword"].ToString());
            ConfigData.SetAppSettings("SMTPFromName", collection["SMTPFromName"].ToString());
            ConfigData.SetAppSettings("SMTPFromEmail", collection["SMTPFromEmail"].ToString());
            // The posted text is lowercased before comparing, so "True" or "TRUE" store "true" and
            // any other value stores "false".
            ConfigData.SetAppSettings("SMTPUseSSL", collection["SMTPUseSSL"].ToString().ToLower() == "true" ? "true" : "false");
            ConfigData.SetAppSettings("EnablePlugins", collection["EnablePlugins"].ToString().ToLower() == "true" ? "true" : "false");

            // Stopping first means a save with plugins disabled leaves them stopped, while a save
            // with them enabled goes through a stop and then a start.
            Plugin.StopPlugins();
            if (collection["EnablePlugins"].ToString().ToLower() == "true")
            {
                Plugin.StartPlugins(PluginHelper.Instance);
            }

            return Redirect("Index");
        }

        [HttpPost]
        public ActionResult SendEmail(string message)
        {
            MessageRuleResult Result = new MessageRuleResult();
            try
            {
                // FirstOrDefault yields null when the user has no Email claim, so reading Value
                // throws and the catch returns the "Claims:" text instead of continuing.
                Result.Message = User.Claims.FirstOrDefault(c => c.Type == "Email").Value;
            }
            catch(Exception ex)
            {
                ex.Log("Claims: " + ex.Message);
                return Content("Claims: " + ex.Message);
            }
            Result.DoTrigger = true;
            IActionRule actionRule = null;
            try
            {
                actionRule = RulesEngine.FindIActionRule(Result, 1);
            }
            catch(Exception ex)
            {
                ex.Log("FindIActionRule: " + ex.Message);
                return Content("FindIActionRule: " + ex.Message);
            }
            
            // A null rule is reported as "Failed"; "Sent" is returned only when ExecuteAction
            // completes without throwing.
            if (actionRule != null)
            {
                try
                {
                    actionRule.ExecuteAction(Result, 1);
                }
                catch(Exception ex)
                {
                    ex.Log("ExecuteAction: " + ex.Message);
                    return Content("ExecuteAction: " + ex.Message);
                }
                return Content("Sent");
            }
            return Content("Failed");
        }

        [Authorize]
        public ActionResult SQLQuery()
        {
            return View();
        }

        [Authorize]
        [HttpPost]
        public ActionResult SQLQuery(string query)
        {
            string result = string.Empty;
            try
            {
                // A user without an Admin claim makes Value throw here, so the request ends in the
                // catch block rather than the "Failed" branch below.
                bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;
                if (!Admin)
                {
                    result = "Failed";
                }
                else if(string.IsNullOrEmpty(query))
                {
                    result = "No query submitted";
                }
                else if(query.ToLower().StartsWith("select"))
                {
                    DataSet ds = RedefineImpossible.Database.ExecuteQuery(query);
                    // A null DataSet, no tables, or an empty first table all produce the same "No
                    // Data Returned" text.
                    if(ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                    {
                        result = "No Data Returned";
                    }
                    else
                    {
                        result = $"{ds.Tables[0].Rows.Count} rows returned";
                        DataTable dt = ds.Tables[0];
                        // Only the first table is rendered; any further tables in the DataSet are
                        // not passed to the partial view.
                        return PartialView("_SQLQueryResults", dt);
                    }
                }
                else
                {
                    RedefineImpossible.Database.ExecuteNonQuery(query);
                    result = "Success";
                }
            }
            catch(Exception ex)
            {
                // The whole exception text, stack trace included, is searched for "table" in any
                // case to pick the more specific message.
                if (ex.ToString().ToLower().Contains("table"))
                {
                    result = "Failed. Could not find table.";
                }
                else
                {
                    result = "Failed";
                }
            }
            return Content(result);
        }

        [Authorize]
        public ActionResult CertUpload()
        {
            ViewBag.ErrMessage = "";
            return View();
        }

        [Authorize]
        [HttpPost]
        public ActionResult CertUpload(string certPassword, IFormFile file)
        {
            // The three checks are independent, so every failing one adds its own error and the
            // view can show all of them together.
            if (file == null || file.Length < 1)
            {
                ModelState.AddModelError("File", "File required");
            }
            if (string.IsNullOrEmpty(certPassword))
            {
                ModelState.AddModelError("certPassword", "Password required");
            }
            if (User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() != true)
            {
                ModelState.AddModelError("", "Administrators only");
            }

            if (ModelState.IsValid)
            {
                var filePath = Path.Combine(ExpressUtil.RootPath, "certificate.pfx");
                // FileMode.Create replaces any existing certificate.pfx, so each successful upload
                // overwrites the previous certificate.
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    file.CopyTo(stream);
                }

                // JsonConvert.ToString adds the quotes and escapes the password, so a password
                // such as a"b is written as "a\"b" and the JSON stays valid.
                var jsonString = "{\"certificateSettings\": {\"filename\": \"certificate.pfx\",\"password\": " + JsonConvert.ToString(certPassword) + "}}";
                var jsonFilePath = Path.Combine(ExpressUtil.RootPath, "certificate.json");
                System.IO.File.WriteAllText(jsonFilePath, jsonString);
                ViewBag.ErrMessage = "Success! Restart the application to implement the certification.";
            }
            else
            {
                ViewBag.ErrMessage = "Failed";
            }
            
            return View();
        }
    }
}
