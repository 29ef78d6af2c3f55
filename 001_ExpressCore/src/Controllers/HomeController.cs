/*
 * Decides whether a visitor sees the activation page or is sent on to the login page, and handles
 * activation attempts. GET Index checks the referrer, then a per-machine config entry keyed by the
 * base64 of the machine name, then the sensor count against the licensed maximum. POST Index tries
 * key activation and then manual activation, and on failure shows the form again. The remaining
 * actions return fixed content or views.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Express_Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Express_Core.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            string ReferringURL = Request.Headers["Referer"].ToString();
            // A referrer containing "settings/index", in any letter case, shows the form with an
            // empty key and skips the auto-licensing and redirect steps below.
            bool comingFormLogin = ReferringURL.ToLower().Contains("settings/index") ? true : false;

            var machineInformation = Convert.ToBase64String(Encoding.UTF8.GetBytes(System.Environment.MachineName));
            // The key is the base64 of the UTF-8 machine name with the '=' padding trimmed, so a
            // machine named "AB" encodes to "QUI=" and is looked up under "QUI".
            var activationDisplay = ConfigData.FindValue(machineInformation.TrimEnd('='));
            if (comingFormLogin)
                return View(new Activation { ActivationKey = "" });

            // Create local device with light license
            if (String.IsNullOrEmpty(activationDisplay) && ExpressUtil.IsLocalGatewayActive())
            {
                // The stored value keeps its padding, while the setting key does not.
                string newString = Convert.ToBase64String(Encoding.UTF8.GetBytes("Express_100" + "|" + System.Environment.MachineName));
                ConfigData.SetAppSettings(machineInformation.TrimEnd('='), newString);
                ConfigData.SetAppSettings("ActivationKey", Guid.Empty.ToString());
                return Redirect("/Account/Login");
            }

            //Can login locally while the sensor count is within the licensed maximum.
            try
            {
                // If loading sensors or reading the maximum throws, the empty catch falls through
                // to the activation view.
                if (Sensor.LoadAll().Count <= ExpressUtil.MaxSensors())
                {
                    return Redirect("/Account/Login");
                }
            }
            catch {}

            return View(new Activation { ActivationKey = ConfigData.FindValue("ActivationKey") });
        }

        [HttpPost]
        public ActionResult Index(Activation model)
        {
            if (model == null)
                model = new Activation();

            // Success needs both a true result from Activate and a positive sensor maximum.
            if (ExpressUtil.Activate(model.ActivationKey) && ExpressUtil.MaxSensors() > 0)
            {
                return Redirect("/Account/Login");
            }

            model.Message = "Invalid Activation Key";

            // Manual activation is tried only when that field is filled, and its failure message
            // replaces the generic one.
            if (!String.IsNullOrEmpty(model.ManualActivation))
            {
                if (ExpressUtil.ManualActivate(model.ManualActivation, model.ActivationKey) && ExpressUtil.MaxSensors() > 0)
                    return Redirect("/Account/Login");
                model.Message = "Manual activation failed";
            }

            if (!String.IsNullOrEmpty(model.ActivationKey))
            {
                // On failure, the key sent back becomes the base64 of "key|machine name", so the
                // view shows this combined value instead of the typed key.
                string original = model.ActivationKey;
                string mid = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{original}|{System.Environment.MachineName}"));

                model.ActivationKey = mid;
            }


            return View(model);
        }

        public ActionResult ExpressCoreActive()
        {
            return Content("Active");
        }

        public ActionResult Privacy()
        {
            return View();
        }

        public ActionResult ServerSessionKeepAlive()
        {
            return Content("");
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public ActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }
    }
}
