/*
 * Manages plugins and the CSV archive settings. Plugin rows are listed, edited, updated and
 * enabled or disabled through Plugin, while the archive path and on/off flag are read and written
 * through ConfigData. ConfigurePlugin stops all plugins before saving and restarts them only when
 * the EnablePlugins setting is true. The toggle actions answer with plain "Success" or "Failed"
 * text, which suits script callers, instead of a view.
 */
using System;
using Express_Core.Models;
using Express_Core_Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RedefineImpossible;

namespace Express_Core.Controllers
{
    public class PluginController : Controller
    {
        [Authorize]
        public ActionResult Pages(string pluginview)
        {
            // The view name comes straight from the request value.
            return View(pluginview);
        }

        [Authorize]
        public ActionResult Index()
        {
            ViewBag.ArchiveIsActive = ConfigData.AppSettings("CSVArchiveEnabled");
            return View(Plugin.LoadAll());
        }

        [Authorize]
        public ActionResult ConfigurePlugin(IFormCollection collection)
        {
            // long.Parse throws if PluginID is missing or not numeric, and nothing here catches
            // it.
            var plugin = Plugin.Load(long.Parse(collection["PluginID"]));
            plugin.Name = collection["Name"];
            plugin.Class = collection["Class"];
            plugin.Path = collection["Path"];
            plugin.Url = collection["Url"];
            plugin.Svg = collection["Svg"];
            // Plugins are stopped before the save, and if EnablePlugins is not true they stay
            // stopped after it.
            Plugin.StopPlugins();
            plugin.Save();

            if (ConfigData.FindValue("EnablePlugins").ToBool())
            {
                Plugin.StartPlugins(PluginHelper.Instance);
            }

            return RedirectToAction("Index");
        }

        public ActionResult BACnet_Core_Config()
        {
            return View();
        }

        public ActionResult Edit(long? id)
        {
            Plugin plugin;

            // A null id gives a new, unsaved Plugin for the form; any other value loads the
            // existing one.
            if (id == null)
            {
                plugin = new Plugin();
            }
            else
            {
                plugin = Plugin.Load((long)id);
            }

            return View(plugin);
        }

        public ActionResult ArchiveEdit()
        {
            ViewBag.CSVArchivePath = ConfigData.AppSettings("CSVArchivePath");
            ViewBag.ArchiveIsActive = ConfigData.AppSettings("CSVArchiveEnabled");
            return View();
        }

        [Authorize]
        public ActionResult ToggleArchive(bool ArchiveIsActive, string CSVArchivePath)
        {
            try
            {
                ConfigData CSVArchivePathSetting = ConfigData.Find("CSVArchivePath");
                ConfigData CSVArchiveSetting = ConfigData.Find("CSVArchiveEnabled");

                // An empty path argument leaves the stored path unchanged.
                if (!String.IsNullOrEmpty(CSVArchivePath))
                {
                    CSVArchivePathSetting.Value = CSVArchivePath;
                    CSVArchivePathSetting.Save();
                }

                // Disabling always saves "False". Enabling needs a stored path, which may have
                // been set just above. With no path given and none stored, the result is "Failed"
                // and the flag is left as it was.
                if (!ArchiveIsActive)
                {
                    CSVArchiveSetting.Value = ArchiveIsActive.ToString();
                    CSVArchiveSetting.Save();
                }
                else
                {
                    if (String.IsNullOrEmpty(CSVArchivePathSetting.Value))
                    {
                        return Content("Failed");
                    }

                    CSVArchiveSetting.Value = ArchiveIsActive.ToString();
                    CSVArchiveSetting.Save();
                }

                return Content("Success");
            }
            catch
            {
                // Any exception thrown during the lookups or saves is reported as "Failed".
                return Content("Failed");
            }
        }

        [Authorize]
        public ActionResult TogglePlugin(long id, bool enablePlugin)
        {
            try
            {
                // Only IsActive changes, and this action calls neither StopPlugins nor
                // StartPlugins, unlike ConfigurePlugin.
                var plugin = Plugin.Load(id);
                plugin.IsActive = enablePlugin;
                plugin.Save();

                return Content("Success");
            }
            catch
            {
                return Content("Failed");
            }
        }
    }
}
