/*
 * Lets a signed-in user view and change four BACnet on/off settings. Index only renders the view.
 * ConfigEdit reads four posted form fields and turns each into the text "True" or "False". It
 * passes each value to BACnetConfig.SetAppSettings under that field's name, then redirects the
 * browser back to Index.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration.UserSecrets;
using Newtonsoft.Json;
using static System.IO.File;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;

namespace Express_Core.Controllers
{
    public class BACnetController : Controller
    {
        // GET: BACnetController
        [Authorize]
        public ActionResult Index()
        {          
            return View();
        }

        [Authorize]
        public ActionResult ConfigEdit(IFormCollection collection)
        {
            string Enabled;
            // A value counts as on only if, lowercased, it is "true" or "on". A key absent from
            // the form reads as empty and gives "False", so an unchecked checkbox, which posts
            // nothing, turns its setting off.
            if (collection["BACnet"].ToString().ToLower() == "true" || collection["BACnet"].ToString().ToLower() == "on")
            {
                Enabled = "True";
            }
            else
            {                
                Enabled = "False";
            }
            string Battery;
            if (collection["BatteryLevel"].ToString().ToLower() == "true" || collection["BatteryLevel"].ToString().ToLower() == "on")
            {
                Battery = "True";
            }
            else
            {
                Battery = "False";
            }            
            string Signal;
            if (collection["SignalStrength"].ToString().ToLower() == "true" || collection["SignalStrength"].ToString().ToLower() == "on")
            {
                Signal = "True";
            }
            else
            {
                Signal = "False";
            }            
            string State;
            if (collection["State"].ToString().ToLower() == "true" || collection["State"].ToString().ToLower() == "on")
            {
                State = "True";
            }
            else
            {
                State = "False";
            }
            // The settings are written in this order, and the redirect runs only after all four
            // calls return.
            BACnetConfig.SetAppSettings("BACnet", Enabled);
            BACnetConfig.SetAppSettings("BatteryLevel", Battery);
            BACnetConfig.SetAppSettings("SignalStrength", Signal);
            BACnetConfig.SetAppSettings("State", State);
            return Redirect("Index");            
        }
    }
}
