/*
 * Handles the web pages and form posts for adding, listing, editing, calibrating, controlling and
 * deleting sensors, along with the gateway records tied to some of them. A sensor not yet stored
 * locally is fetched from a remote XML lookup by ID and check digit, inserted, and, for PoE or LTE
 * sensors, paired with a gateway fetched the same way. Edits are applied in two passes: common
 * fields are set directly, then the remaining form values are bound by reflection to a
 * per-application static SensorEdit method. Calibration, relay control and notify actions each
 * build a command frame, store it as a PendingCommand and register it with GatewayServer. Control
 * and notify commands take a rolling queue ID from a per-sensor cache entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using RedefineImpossible;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Express_Core.Models;

namespace Express_Core.Controllers
{
	/// <summary>
	/// Most write actions first read the "Admin" claim and do nothing, or redirect, for other
	/// users.
	/// </summary>
	public class SensorController : Controller
	{
		/// <summary>
		/// Its ContentRootPath is what the edit and calibrate actions search for per-application
		/// custom partial views.
		/// </summary>
		private IWebHostEnvironment _env;

		public dynamic MonnitSession { get; private set; }

		public SensorController(IWebHostEnvironment env)
        {
			_env = env;
        }

		[Authorize]
		public ActionResult Index()
		{
			return View();
		}

		[Authorize]
		public ActionResult SensorList()
		{

			var list = Sensor.LoadAll();

			return View(list);
		}

		[Authorize]
		public ActionResult AddSensor(long id, string checkcode, long Type)
		{
			// Reads the first "Admin" claim and compares its boolean form to true; non-admins skip
			// everything below and are simply redirected to the list.
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;

			if (Admin)
			{
				// Adding is refused once the stored sensor count reaches the limit, so it is
				// checked before any lookup or insert.
				if (Sensor.LoadAll().Count >= ExpressUtil.MaxSensors())
				{
					(new Exception("Failed to added Sensor. " + ExpressUtil.MaxSensors() + " sensor limit reached")).Log();
					return Content("Max Sensors Reached");
				}


				// A failed check-digit test redirects silently, without a message or log entry.
				if (!ExpressUtil.ValidateCheckDigit(id, checkcode))
				{
					return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
				}

				// A sensor already stored locally is reused as-is, and no remote lookup is made
				// for it.
				var sensor = Sensor.Load(id);

				if (sensor == null)
                {
					// A null result means the lookup had no sensor element or a required attribute
					// was missing, and in that case nothing is inserted.
					sensor = LookUpSensor(id, checkcode);
					if (sensor != null)
					{
						// Called before ForceInsert, so the inserted row carries whatever state
						// ReadyToShip sets.
						sensor.ReadyToShip();
						sensor.ForceInsert();
					}
				}

				if (sensor != null)
				{

					//LTE- PoE two part test.
					if (sensor.IsPoESensor || sensor.IsLTESensor)
					{
						try
						{
							// The gateway lookup runs whether the sensor was just inserted or
							// already existed, so a stored sensor still gets its missing gateway
							// filled in.
							Gateway Gateway = Gateway.LoadbySensorID(sensor.SensorID).FirstOrDefault();
							if (Gateway == null)
							{
								Gateway = LookUpGatewayBySensor(id, checkcode);
								if (Gateway != null)
								{
									Gateway.ForceInsert();
								}
							}

						}
						catch (Exception ex)
						{
							// Gateway failures are only logged; the sensor stays added and the
							// user still lands on the list.
							ex.Log("SensorController.AddSensor gateway failed | SensorID: " + id);
						}

					}
				}
			}

			return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
		}

		[Authorize]
		public ActionResult ManualAddSensor()
		{
			// SensorID 0 leaves the ID field blank for entry; the other values are the defaults
			// shown in the form.
			Sensor sensor = new Sensor();
			sensor.SensorID = 0;
			sensor.ReportInterval = 120;
			sensor.ActiveStateInterval = 120;
			sensor.MinimumCommunicationFrequency = 250;
			return View(sensor);
		}

		[HttpPost, Authorize]
		public ActionResult ManualAddSensor(Sensor sensor, IFormCollection collection)
        {
			if (ModelState.IsValid)
			{
				try
				{
					// Uses the same last-communication date and active/sleeping flags that
					// LookUpSensor gives remotely fetched sensors.
					sensor.LastCommunicationDate = new DateTime(2099, 01, 01);
					sensor.IsActive = true;
					sensor.IsSleeping = true;

					sensor.ForceInsert();
					ViewData["Result"] = "Success! Sensor: " + sensor.SensorID + " was added. ";
					// The ID is zeroed after the message is built, so the form returns ready for
					// the next sensor with the other settings kept.
					sensor.SensorID = 0;
					return View(sensor);
				}
				catch (Exception ex)
				{
					ModelState.AddModelError("", ex.Message);
					ViewData["Result"] = "Error: Sensor - " + sensor.SensorID + " " + ex.Message;
					return View(sensor);
				}
			}
			else
			{

				// The model-invalid path sets "LastID" rather than "Result", so the view has to
				// read that key to show the error.
				ViewData["LastID"] = "Error: Could not add Sensor";
				return View(sensor);
			}
		}

		private Sensor LookUpSensor(long id, string code)
		{
			// The sensor ID and check code are placed in the query string.
			string url = string.Format("https://lookup.example/xml/LookUpSensor?sensorID={0}&checkDigit={1}", id, code, ConfigData.FindValue("LookUpHost"));

			// Network or XML errors here are not caught in this method and reach the caller.
			XDocument doc = XDocument.Load(url);
			var sensorElement = doc.Descendants("APILookUpSensor").FirstOrDefault();
			// A response without an APILookUpSensor element means no sensor is known for that ID
			// and code.
			if (sensorElement == null)
			{
				return null;
			}

			Sensor s = null;
			try
			{
				// XAttribute lookups return null for missing attributes, so a missing required
				// attribute throws inside this initializer and the catch below turns that into a
				// logged null result.
				s = new Sensor()
				{
					SensorID = id,
					Application = (BaseApplication.eSensorApplication)sensorElement.Attribute("ApplicationID").Value.ToLong(),
					SensorName = sensorElement.Attribute("SensorName").Value,
					SensorTypeID = sensorElement.Attribute("SensorTypeID").Value.ToLong(),
					FirmwareVersion = sensorElement.Attribute("FirmwareVersion").Value,
					PowerSourceID = sensorElement.Attribute("PowerSourceID").Value.ToLong(),
					RadioBand = sensorElement.Attribute("RadioBand").Value,
					LastCommunicationDate = new DateTime(2099, 01, 01),
					IsActive = true,
					IsSleeping = true,
					ActiveStateInterval = sensorElement.Attribute("ActiveStateInterval").Value.ToDouble(),
					ReportInterval = sensorElement.Attribute("ReportInterval").Value.ToDouble(),
					MinimumCommunicationFrequency = 1,
					CalibrationCertification = sensorElement.Attribute("CalibrationCertification").Value,
					CalibrationCertificationValidUntil = sensorElement.Attribute("CalibrationCertificationValidUntil").Value.ToDateTime(),
					GenerationType = sensorElement.Attribute("GenerationType").Value,
					SensorDisplayID = SensorDisplay.LoadApplicationIDDefault(sensorElement.Attribute("ApplicationID").Value.ToLong()).SensorDisplayID != long.MinValue ? SensorDisplay.LoadApplicationIDDefault(sensorElement.Attribute("ApplicationID").Value.ToLong()).SensorDisplayID : 1
				};

			}
			catch (Exception ex)
			{
				ex.Log("SensorController.LookUpSensor failed | SensorID: " + id);
				return null;
			}

			// These optional attributes overwrite the initializer values.
			// MinimumCommunicationFrequency becomes twice the report interval plus 5; for example,
			// ReportInterval 10 gives 10*2+5 = 25.
			if (sensorElement.Attribute("ReportInterval") != null)
			{
				s.ReportInterval = sensorElement.Attribute("ReportInterval").Value.ToDouble();
				s.MinimumCommunicationFrequency = s.ReportInterval.ToInt() * 2 + 5;
			}

			if (sensorElement.Attribute("ActiveStateInterval") != null)
			{
				s.ActiveStateInterval = sensorElement.Attribute("ActiveStateInterval").Value.ToDouble();
			}

			// Each remaining attribute is copied only when present, so absent ones keep the Sensor
			// defaults.
			if (sensorElement.Attribute("MeasurementsPerTransmission") != null)
			{
				s.MeasurementsPerTransmission = sensorElement.Attribute("MeasurementsPerTransmission").Value.ToInt();
			}
			if (sensorElement.Attribute("Hysteresis") != null)
			{
				s.Hysteresis = sensorElement.Attribute("Hysteresis").Value.ToLong();
			}
			if (sensorElement.Attribute("MinimumThreshold") != null)
			{
				s.MinimumThreshold = sensorElement.Attribute("MinimumThreshold").Value.ToLong();
			}
			if (sensorElement.Attribute("MaximumThreshold") != null)
			{
				s.MaximumThreshold = sensorElement.Attribute("MaximumThreshold").Value.ToLong();
			}
			if (sensorElement.Attribute("Calibration1") != null)
			{
				s.Calibration1 = sensorElement.Attribute("Calibration1").Value.ToLong();
			}
			if (sensorElement.Attribute("Calibration2") != null)
			{
				s.Calibration2 = sensorElement.Attribute("Calibration2").Value.ToLong();
			}
			if (sensorElement.Attribute("Calibration3") != null)
			{
				s.Calibration3 = sensorElement.Attribute("Calibration3").Value.ToLong();
			}
			if (sensorElement.Attribute("Calibration4") != null)
			{
				s.Calibration4 = sensorElement.Attribute("Calibration4").Value.ToLong();
			}



			if (sensorElement.Attribute("EventDetectionType") != null)
			{
				s.EventDetectionType = sensorElement.Attribute("EventDetectionType").Value.ToInt();
			}
			if (sensorElement.Attribute("EventDetectionPeriod") != null)
			{
				s.EventDetectionPeriod = sensorElement.Attribute("EventDetectionPeriod").Value.ToInt();
			}
			if (sensorElement.Attribute("EventDetectionCount") != null)
			{
				s.EventDetectionCount = sensorElement.Attribute("EventDetectionCount").Value.ToInt();
			}
			if (sensorElement.Attribute("RearmTime") != null)
			{
				s.RearmTime = sensorElement.Attribute("RearmTime").Value.ToInt();
			}
			if (sensorElement.Attribute("BiStable") != null)
			{
				s.BiStable = sensorElement.Attribute("BiStable").Value.ToInt();
			}

			return s;
		}

		/// <summary>
		/// The gateway argument is replaced by the parsed result. The returned gateway takes its ID
		/// from the id argument, not from the response.
		/// </summary>
		public static Gateway LookUpGateway(Gateway gateway, long id, string code)
		{
			string url = string.Format("https://lookup.example/xml/LookUpGateway?GatewayID={0}&checkDigit={1}", id, code, ConfigData.FindValue("LookUpHost"));

			XDocument doc = XDocument.Load(url);
			var gatewayElement = doc.Descendants("APILookUpGateway").FirstOrDefault();
			if (gatewayElement == null)
			{
				return null;
			}

			// Only the first APILookUpGateway element is mapped, and a missing attribute throws
			// because nothing here catches it.
			gateway = doc.Descendants("APILookUpGateway").Select(g => new Gateway
			{
				GatewayID = id,
				Name = g.Attribute("GatewayName").Value,
				RadioBand = g.Attribute("RadioBand").Value,
				APNFirmwareVersion = g.Attribute("APNFirmwareVersion").Value,
				GatewayFirmwareVersion = g.Attribute("GatewayFirmwareVersion").Value,
				GatewayType = (BaseApplication.eGatewayType)g.Attribute("GatewayTypeID").Value.ToLong(),
				MacAddress = g.Attribute("MacAddress").Value,
				SensorID = g.Attribute("SensorID").Value.ToLong(),
				GenerationType = g.Attribute("GenerationType").Value
			}).FirstOrDefault();

			return gateway;
		}

		/// <summary>
		/// Looks up the gateway paired with a sensor, and the GatewayID comes from the response.
		/// </summary>
		public static Gateway LookUpGatewayBySensor(long id, string code)
		{
			string url = string.Format("https://lookup.example/xml/LookUpWiFiGateway?SensorID={0}&checkDigit={1}", id, code, ConfigData.FindValue("LookUpHost"));

			XDocument doc = XDocument.Load(url);
			var gatewayElement = doc.Descendants("APILookUpGateway").FirstOrDefault();
			if (gatewayElement == null)
			{
				return null;
			}


			// Mapped the same way as in LookUpGateway, except that GatewayID is parsed from the
			// element.
			var gateway = doc.Descendants("APILookUpGateway").Select(g => new Gateway
			{
				GatewayID = g.Attribute("GatewayID").Value.ToLong(),
				Name = g.Attribute("GatewayName").Value,
				RadioBand = g.Attribute("RadioBand").Value,
				APNFirmwareVersion = g.Attribute("APNFirmwareVersion").Value,
				GatewayFirmwareVersion = g.Attribute("GatewayFirmwareVersion").Value,
				GatewayType = (BaseApplication.eGatewayType)g.Attribute("GatewayTypeID").Value.ToLong(),
				MacAddress = g.Attribute("MacAddress").Value,
				SensorID = g.Attribute("SensorID").Value.ToLong(),
				GenerationType = g.Attribute("GenerationType").Value
			}).FirstOrDefault();

			return gateway;
		}

		[Authorize, HttpPost]
		public ActionResult SetSensorActive(int id)
		{
			try
			{

				// Load errors and a missing sensor give the same failure text, so the caller
				// cannot tell them apart.
				var sensor = Sensor.Load(id);
				if (sensor != null)
				{
					sensor.IsActive = true;
					// MarkClean is called after IsActive is set and before Save.
					sensor.MarkClean();

					// For WiFi sensors, the paired gateway is marked clean and saved too; any
					// error there, including having no gateway at index 0, is swallowed so the
					// sensor save still runs.
					if (sensor.WitType.ToInt() == (int)eWitType.WIFI_Wit)
					{
						try
						{
							var gateway = Gateway.LoadbySensorID(sensor.SensorID)[0];
							gateway.MarkClean();
							gateway.Save();
						}
						catch { }
					}

					sensor.Save();
				}
				else
				{
					return Content(string.Format("SensorID: {0} could not be updated", id));
				}
			}
			catch (Exception)
			{
				return Content(string.Format("SensorID: {0} could not be updated", id));
			}

			return Content("Success!");
		}

		[Authorize]
		public ActionResult Calibrate(long id)
		{
			Sensor s = Sensor.Load(id);

			ViewBag.webRoot = _env.ContentRootPath;
			// Only sensors with ApplicationID 2 get the calibration view; every other case returns
			// the same permission text.
			if (s != null && s.ApplicationID == 2)
			{
				return View(s);
			}

			return Content("Permission Error");
		}

		[Authorize, HttpPost]
		public ActionResult SensorCalibrate(int id, IFormCollection collection)
		{
			// Admin rights, an existing sensor and ApplicationID 2 are all required before any
			// form value is read.
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;

			Sensor s = Sensor.Load(id);
			if (s == null || !Admin || s.ApplicationID != 2)
			{
				return Content("Permission Error");
			}

			double val;
			// Saved so that an out-of-range entry can be put back instead of the rejected value.
			long previousCalibration = s.Calibration1;
			if (double.TryParse((String)collection["actual"], out val))
			{
				// Calibration1 is stored in tenths of a Celsius degree. For example, 25 C gives
				// 250, and 77 F gives (77-32)*5/9*10 = 250.
				if (collection["tempScale"] == "C")
				{
					s.Calibration1 = (val * 10).ToLong();
				}
				else
				{
					s.Calibration1 = ((val - 32) * (5.0 / 9.0) * 10).ToLong();
				}

				// Integer division by 10 sets the allowed range: 3009 gives 300 and passes, 3010
				// gives 301 and fails, with a matching cut-off below -100.
				if (s.Calibration1 / 10 < -100 || s.Calibration1 / 10 > 300)
				{
					ModelState.AddModelError("actual", "Calibration value out of range!");
					s.Calibration1 = previousCalibration;
				}
			}
			else
			{
				ModelState.AddModelError("actual", "Not a number!");
			}


			if (ModelState.IsValid)
			{
				// The sensor is saved with the pending flag before the command is stored and
				// registered.
				s.PendingActionControlCommand = true;
				s.Save();

				var pc = new PendingCommand()
				{
					SensorID = id,
					CommandFrame = Monnit.TemperatureBase.CalibrateFrame(s.SensorID, s.Calibration1 / 10.0)
				};

				pc.Save();

				GatewayServer.RegisterActionCommand(s.SensorID, pc.CommandFrame, true);
				return Content("Success");
			}
			else
			{
				// The view name pads the application number to three digits; for example,
				// application 2 gives app_002.
				string path = string.Format("ApplicationCustomization\\app_{0}\\_Calibrate",
							((int)s.Application).ToString("D3"));

				if (ExpressUtil.CheckPartialViewExists(_env.ContentRootPath, path, "Sensor")) //check for custom view
				{
					ViewBag.returnConfirmationURL = path;
					return PartialView("\\Views\\Sensor\\" + path + ".cshtml", s);
				}
			}

			// Also reached when validation failed and no custom calibrate partial exists for the
			// application.
			return Content("Permission Error");
		}

		[Authorize]
		public ActionResult SensorEdit(long id)
		{
			Sensor sensor = Sensor.Load(id);
			ViewBag.webRoot = _env.ContentRootPath;

			if (sensor != null)
			{
				return View(sensor);
			}

			return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
		}

		[Authorize, HttpPost]
		public ActionResult SensorEdit(int id, IFormCollection collection)
		{
			// Admin is read before loading; non-admins skip the update and only get the edit
			// partial back.
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;
			Sensor sensor = Sensor.Load(id);

			if (sensor == null)
			{
				return RedirectToRoute("Default", new { action = "SensorList" });
			}

			if (Admin)
			{
				ViewBag.webRoot = _env.ContentRootPath;



				// The dirty flags are captured before any changes, so a rejected edit can restore
				// them on the in-memory sensor.
				bool generalConfigDirty = sensor.GeneralConfigDirty;
				bool generalConfig2Dirty = sensor.GeneralConfig2Dirty;
				bool profileConfigDirty = sensor.ProfileConfigDirty;
				bool profileConfig2Dirty = sensor.ProfileConfig2Dirty;

				try
				{
					double val;
					// Every form key whose lowercase name contains hysteresis, minimumthreshold or
					// maximumthreshold must be non-empty and parse as a double; otherwise an
					// exception is thrown, caught below and shown as a model error.
					foreach (string key in collection.Keys)
					{
						if (key.ToLower().Contains("hysteresis") || key.ToLower().Contains("minimumthreshold") || key.ToLower().Contains("maximumthreshold"))
						{
							if (!String.IsNullOrEmpty(collection[key]))
							{
								if (!double.TryParse(collection[key].ToString(), out val))
								{
									throw new Exception("Minimum, Maximum, and Hysteresis fields must be numeric");
								}
							}
							else
							{
								throw new Exception("Minimum, Maximum, and Hysteresis fields must be numeric");
							}
						}
					}


					sensor.SensorName = collection["sensorname"].ToString();
					sensor.SensorDisplayID = Convert.ToInt32(collection["sensordisplayid"]);
					sensor.ReportInterval = Convert.ToDouble(collection["heartBeat"]);
					sensor.ActiveStateInterval = Convert.ToDouble(collection["awareStateHeartBeat"]);
					// Recovery is clamped to 0..10, and RetryCount is zeroed when it ends up at 0.
					// For example, -3 becomes 0 and also clears RetryCount, while 15 becomes 10.
					sensor.Recovery = Convert.ToInt32(collection["failedTransmissionsBeforeLinkMode"]);
					if (sensor.Recovery < 0)
					{
						sensor.Recovery = 0;
					}
					if (sensor.Recovery == 0)
                    {
						sensor.RetryCount = 0;
                    }
					if (sensor.Recovery > 10)
					{
						sensor.Recovery = 10;
					}

					// Both heartbeat values are raised to at least this floor.
					double minHeartBeat = .017;

					if (sensor.ReportInterval < minHeartBeat)
					{
						sensor.ReportInterval = minHeartBeat;
					}

					if (sensor.ActiveStateInterval < minHeartBeat)
					{
						sensor.ActiveStateInterval = minHeartBeat;
					}

					String SensorPrint = collection["SensorPrint"];
					// SensorPrint is replaced only when the submitted string has exactly 64
					// characters; any other value leaves the stored print unchanged.
					if (!String.IsNullOrWhiteSpace(SensorPrint) && SensorPrint.Length == 64)
					{
						sensor.SensorPrint = SensorPrint.StringToByteArray();
					}
					// A PoE sensor's first linked gateway takes the sensor's report interval and
					// the network settings; blank fields keep their current values. Having no
					// gateway throws a NullReferenceException, which is rethrown and ends up as a
					// model error.
					if (sensor.IsPoESensor)
					{

						try
						{
							List<Gateway> gateways = Gateway.LoadbySensorID(sensor.SensorID);

							Gateway gateway = gateways.FirstOrDefault();
							gateway.ReportInterval = sensor.ReportInterval;
							// The checkbox value is turned into 1 or 0 through BoolCorrection.
							gateway.NetworkListInterval = BoolCorrection(collection["NetworkListInterval"]) ? 1 : 0;

							if (!string.IsNullOrEmpty(collection["GatewayIP"]))
							{
								gateway.GatewayIP = collection["GatewayIP"];
							}

							if (!string.IsNullOrEmpty(collection["GatewaySubnet"]))
							{
								gateway.GatewaySubnet = collection["GatewaySubnet"];
							}

							if (!string.IsNullOrEmpty(collection["GatewayDNS"]))
							{
								gateway.GatewayDNS = collection["GatewayDNS"];
							}

							if (!string.IsNullOrEmpty(collection["DefaultRouterIP"]))
							{
								gateway.DefaultRouterIP = collection["DefaultRouterIP"];
							}

							// Server host and port are written only when the gateway is unlocked.
							if (gateway.IsUnlocked)
							{
								if (!string.IsNullOrEmpty(collection["GatewayServerHostAddress"]))
								{
									gateway.ServerHostAddress = collection["GatewayServerHostAddress"];
								}

								// A result of int.MinValue leaves the stored port unchanged.
								if (((String)collection["GatewayPort"]).ToInt() > int.MinValue)
								{
									gateway.Port = ((String)collection["GatewayPort"]).ToInt();
								}
							}
							

							gateway.Save();


						}
						catch (Exception)
						{
							throw;
						}
						
					}

					// LTE sensors get only the report interval and, when unlocked, the server host
					// and port on their gateway.
					if (sensor.IsLTESensor)
					{
						try
						{
							List<Gateway> gateways = Gateway.LoadbySensorID(sensor.SensorID);

							Gateway gateway = gateways.FirstOrDefault();
							gateway.ReportInterval = sensor.ReportInterval;

							if (gateway.IsUnlocked)
							{
								if (!string.IsNullOrEmpty(collection["GatewayServerHostAddress"]))
								{
									gateway.ServerHostAddress = collection["GatewayServerHostAddress"];
								}

								if (((String)collection["GatewayPort"]).ToInt() > int.MinValue)
								{
									gateway.Port = ((String)collection["GatewayPort"]).ToInt();
								}
							}

							gateway.Save();


						}
						catch (Exception)
						{
							throw;
						}

					}

					// Application-specific fields are bound by reflection here, and that call
					// saves the sensor itself.
					SaveSensorSettings(sensor, collection);

					if (ModelState.IsValid)
					{
						sensor.Save();

						// If the sensor is still dirty after saving, the view reports the edit as
						// pending rather than done.
						if (sensor.IsDirty)
						{
							ViewBag.Response = "Sensor Edit Pending";
						}
						else
						{
							ViewBag.Response = "Sensor Edit Success";
						}

						// The "returns" value is used only when it is non-blank and passes
						// IsLocalUrl; otherwise the confirmation links back to this sensor's edit
						// page.
						ViewBag.returnConfirmationURL = (string.IsNullOrWhiteSpace((string)collection["returns"]) || !ExpressUtil.IsLocalUrl((string)collection["returns"])) ? "/Sensor/SensorEdit/" + sensor.SensorID : (string)collection["returns"];
						return PartialView("_EditConfirmation");
					}
					else
					{
						sensor.GeneralConfigDirty = generalConfigDirty;
						sensor.ProfileConfigDirty = profileConfigDirty;
					}

				}
				catch (Exception e)
				{
					ModelState.AddModelError("", e.Message);
					e.Log("SensorController.SensorEdit");

					sensor.GeneralConfigDirty = generalConfigDirty;
					sensor.ProfileConfigDirty = profileConfigDirty;
				}

				// Reached only on failure: all four flags are reset to the values taken before the
				// form was applied, and then the edit partial is re-rendered.
				sensor.GeneralConfigDirty = generalConfigDirty;
				sensor.GeneralConfig2Dirty = generalConfig2Dirty;
				sensor.ProfileConfigDirty = profileConfigDirty;
				sensor.ProfileConfig2Dirty = profileConfig2Dirty;
			}

			string path = string.Format("ApplicationCustomization\\app_{0}\\_Edit",
							((int)sensor.Application).ToString("D3"));

			// A per-application partial under ApplicationCustomization is preferred, and the
			// Default _Edit partial is used when none exists.
			if (ExpressUtil.CheckPartialViewExists(_env.ContentRootPath, path, "Sensor")) //check for custom view
			{
				ViewBag.returnConfirmationURL = path;
				return PartialView("\\Views\\Sensor\\" + path + ".cshtml", sensor);
			}
			else
			{
				return PartialView("\\Views\\Sensor\\ApplicationCustomization\\Default\\_Edit.cshtml", sensor);
			}

		}

		//make assembly reflection call
		public static void SaveSensorSettings(Sensor sensor, IFormCollection collection)
		{
			// The application type is resolved from the sensor's application number, and its
			// public SensorEdit method supplies the parameter list that the form values are bound
			// to.
			Type applicationType = Monnit._ApplicationBase.GetType(sensor.Application.ToInt());
			MethodInfo method = applicationType.GetMethod("SensorEdit");

			ParameterInfo[] infos = method.GetParameters();
			object[] arguments = new object[infos.Count()];
			// The first slot is preset to the sensor. It keeps that value because a parameter type
			// matching none of the cases below leaves its slot untouched.
			arguments[0] = sensor;

			int i = 0;
			foreach (var item in infos)
			{
				// Each parameter is matched by its type's string name and filled from the form
				// field of the same name. Plain and nullable numeric and boolean types are
				// converted the same way, and unmatched types stay null.
				switch (item.ParameterType.ToStringSafe())
				{
					case "sensor":
						break;
					case "System.Nullable`1[System.Double]":
					case "System.Double":
						arguments[i] = Convert.ToDouble(collection[item.Name]);
						break;
					case "System.Nullable`1[System.Int64]":
					case "System.Int64":
						arguments[i] = Convert.ToInt64(collection[item.Name]);
						break;
					case "System.Nullable`1[System.Int32]":
					case "System.Int32":
						arguments[i] = Convert.ToInt32(collection[item.Name]);
						break;
					case "System.Nullable`1[System.Boolean]":
					case "System.Boolean":
						arguments[i] = Convert.ToBoolean(collection[item.Name]);
						break;
				}

				i++;
			}

			// The target is invoked by name with the built argument array, and the sensor is saved
			// afterwards.
			ExtentionMethods.CallStaticMethod(applicationType, "SensorEdit", arguments);
			sensor.Save();
		}

		[Authorize]
		public ActionResult DeleteSensor(long id)
		{
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;

			if (Admin)
			{
				try
				{
					Sensor sensor = Sensor.Load(id);
					// A missing sensor or a failed delete is swallowed, so the caller is always
					// redirected to the list.
					sensor.Delete();
				}
				catch
				{
				}
			}

			return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
		}

		[Authorize]
		public ActionResult Control(int id)
		{
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;

			if (!Admin)
			{
				return RedirectToRoute("Default", new { action = "SensorList" });
			}

			Sensor s = Sensor.Load(id);

			// Only applications 12 and 76 have a control page; everything else goes back to the
			// list.
			if (s == null || !Admin || (s.ApplicationID != 12 && s.ApplicationID != 76))
			{
				return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
			}
			return View(s);
		}

		[Authorize, HttpPost]
		public ActionResult Control(int id, IFormCollection collection)
		{
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;

			if (!Admin)
			{
				return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
			}

			Sensor s = Sensor.Load(id);

			if (s == null || (s.ApplicationID != 12 && s.ApplicationID != 76))
			{
				return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
			}
			// A queue ID is taken before the form is parsed, so the cached counter moves on even
			// if parsing later throws.
			int queueID = GetNextQueueID(id);

			int relay = Convert.ToInt32(collection["Relay"]);

			int lastState = 0;
			int currentState = 0;
			ushort activeTime = 0;
			ushort timeout = 0;
			int time;
			// A blank Time means 0, and the value is then clamped to 0..43200, which always fits
			// the ushort conversions below.
			if (String.IsNullOrEmpty(collection["Time"]))
			{
				time = 0;
			}
			else
			{
				time = Convert.ToInt32(collection["Time"]);
			}
			

			//Cannot have negative time
			if (time < 0)
			{
				time = 0;
			}

			// Cannot exceed 12 hours
			if (time > 43200)
			{
				time = 43200;
			}

			// Relay 1 puts the submitted State into lastState and the time into activeTime; any
			// other relay value uses currentState and timeout, and the other pair stays 0.
			if (relay == 1)
			{
				lastState = Convert.ToInt32(collection["State"]);

				activeTime = Convert.ToUInt16(time);
			}
			else
			{
				currentState = Convert.ToInt32(collection["State"]);

				timeout = Convert.ToUInt16(time);
			}

			byte[] data = Monnit.Control_1Base.ControlFrame(s.SensorID, lastState, currentState, activeTime, timeout, queueID);
			// The stored command keeps the same queue ID and frame that are registered with
			// GatewayServer below.
			PendingCommand pc = new PendingCommand();
			pc.QueueID = queueID;
			pc.CommandFrame = data;
			pc.SensorID = s.SensorID;
			pc.SerializedRecipientProperties = PendingCommand.CreateControlUnitSerializedRecipientProperties(lastState, currentState, activeTime, timeout);
			pc.Save();

			s.PendingActionControlCommand = true;

			GatewayServer.RegisterActionCommand(s.SensorID, data, true);
			s.Save();
			return View(s);
		}

		/// <summary>
		/// The queue ID cycles 1..255 per sensor: a cached 254 gives 255, a cached 255 is reset to
		/// 0 and gives 1, and a missing or non-positive value starts at 1.
		/// </summary>
		public static int GetNextQueueID(long sensorID)
		{
			String cacheKey = "SensorID_" + sensorID + "_queueID";

			int id = TimedCache.RetrieveObject<int>(cacheKey);
			if (id > 0)
			{
				if (id > 254)
				{
					id = 0;
				}
				id++;
			}
			else
			{
				id = 1;
			}

			// The new value is cached for 365 days, so the sequence carries on across requests
			// until the entry expires.
			TimedCache.AddObjectToCach(cacheKey, id, new TimeSpan(365, 0, 0, 0));

			return id;
		}

		[Authorize]
		public ActionResult ClearPendingControlHistory(long sensorID)
		{
			Sensor sensor = Sensor.Load(sensorID);

			try
			{
				// A missing sensor makes this line throw, which returns "Not Found" before the
				// redirect is reached.
				RuleActionResult.ClearMessagesBySentToDeviceID(sensor.SensorID);
			}
			catch (Exception)
			{
				return Content("Not Found");
			}
			
			return RedirectToRoute("Default", new { action = "Control", controller = "Sensor", id = sensor.SensorID });
		}


		[Authorize]
		public ActionResult clearActionControlCommands(long id)
		{
			Sensor s = Sensor.Load(id);

			if (s == null)
			{
				return Content("Failed");
			}

			// Every stored pending command for the sensor is deleted one by one.
			List<PendingCommand> pendingCmds = PendingCommand.LoadBySensorID(s.SensorID);
			foreach (PendingCommand pc in pendingCmds)
			{
				pc.Delete();
			}

			return Content("Success");
		}

		[Authorize]
		public ActionResult Notify(int id)
		{
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;

			if (!Admin)
			{
				return RedirectToRoute("Default", new { action = "SensorList" });
			}

			Sensor s = Sensor.Load(id);

			// Only applications 13 and 76 have a notify page.
			if (s == null || !Admin || (s.ApplicationID != 13 && s.ApplicationID != 76))
			{
				return RedirectToRoute("Default", new { action = "SensorList", controller = "Sensor" });
			}
			return View(s);
		}

		[Authorize, HttpPost]
		public ActionResult CreateLocalNotifyMessage(int id)
		{
			bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;

			if (!Admin)
			{
				return Content("Unauthorized");
			}

			Sensor s = Sensor.Load(id);

			if (s == null || (s.ApplicationID != 13 && s.ApplicationID != 76))
			{
				return Content("Unauthorized");
			}

			// All frames of one message share this queue ID.
			int queueID = GetNextQueueID(id);
			// Every message field is a fixed default here: ID 0, empty text, zero display time and
			// all indicators off.
			int messageID = 0;
			string messageText = string.Empty;
			short displayTime = 0;
			bool isLightOn = false;
			bool isSmokeHornOn = false;
			bool isBackgroundOn = false;
			bool isSpeakerOn = false;
			bool isVibrateActive = false;
			DateTime messageDate = DateTime.UtcNow;
			string appSpecificContent = string.Empty;

			// The message can come back as several frames.
			List<byte[]> data = Monnit.AttentionBase.Message(s.SensorID, messageID, messageText, displayTime,
													isLightOn, isSmokeHornOn, isBackgroundOn, isSpeakerOn, isVibrateActive, messageDate, appSpecificContent);

			// Each frame gets its own urgent PendingCommand and GatewayServer registration, and
			// the sensor is saved once after the loop.
			foreach (byte[] cmd in data)
			{
				PendingCommand pc = new PendingCommand();
				pc.QueueID = queueID;
				pc.CommandFrame = cmd;
				pc.SensorID = s.SensorID;
				pc.SerializedRecipientProperties = PendingCommand.CreateLocalAlertSerializedRecipientProperties(isLightOn, isSmokeHornOn, isVibrateActive, isSpeakerOn, messageText);
				pc.IsUrgent = true;
				pc.Save();

				s.PendingActionControlCommand = true;

				GatewayServer.RegisterActionCommand(s.SensorID, cmd, true);

			}
			s.Save();
			return Content("Success");
		}

		[Authorize]
		public ActionResult SensorReadings(long id)
        {
			// Fetches up to 100 messages from the last 100 days up to 23:59:59 today (UTC).
			DateTime StartDate = DateTime.UtcNow.AddDays(-100);
			DateTime EndDate = DateTime.UtcNow.Date.AddHours(23).AddMinutes(59).AddSeconds(59);

			List<DataMessage> messages = DataMessage.LoadBySensorandDateRange(id, StartDate, EndDate, 100, Guid.Empty);
			
			
			// The first and last message dates are kept as paging anchors for LoadSensorReadings;
			// with no messages, neither is set.
			if (messages.Count > 1)
            {
				ViewBag.TopMessageDate = messages.FirstOrDefault().MessageDate;
				ViewBag.BottomMessageDate = messages.LastOrDefault().MessageDate;
            }
			else if (messages.Count == 1)
            {
				ViewBag.TopMessageDate = messages[0].MessageDate;
				ViewBag.BottomMessageDate = messages[0].MessageDate;
			}

			return View(messages);
        }

		public ActionResult SensorReadingDisplay(DataMessage dm)
		{
			dynamic dataMessage = JsonConvert.DeserializeObject(dm.Data);
			Sensor s = Sensor.Load(dm.SensorID);
			// The response is the text form of the sensor's display record.
			SensorDisplay sd = SensorDisplay.Load(s.SensorDisplayID);

			return Content(sd.ToString());
		}

		[Authorize]
		public ActionResult InterfaceEdit(long id)
        {
			Sensor s = Sensor.Load(id);

			return View(s);
        }

		[Authorize, HttpPost]
		public ActionResult InterfaceEdit(int id, IFormCollection collection)
        {
			try
            {
				Sensor s = Sensor.Load(id);
				// The first gateway linked to the sensor is edited, and any failure, including a
				// missing sensor or gateway, returns "Failed." with the exception text.
				List<Gateway> gateways = Gateway.LoadbySensorID(s.SensorID);
				Gateway g = gateways.FirstOrDefault();

				// The [0] index takes the first submitted value of a field, and an absent field
				// throws.
				g.SingleQueueExpiration = collection["SingleQueueExpiration"][0].ToDouble();

				g.SNMPInterface1Active = BoolCorrection(collection["SNMPInterface1Active"]);
				// Address, port and community fields are written only while the interface is
				// active, so switching it off keeps the stored details.
				if (g.SNMPInterface1Active)
				{
					g.SNMPInterfaceAddress1 = collection["SNMPInterfaceAddress1"];
					g.SNMPInterfaceAddress3 = collection["SNMPInterfaceAddress3"];
					g.SNMPInterfacePort1 = collection["SNMPInterfacePort1"][0].ToInt();
					g.SNMPCommunityString = collection["SNMPCommunityString"];

					g.SNMPTrap1Active = BoolCorrection(collection["SNMPTrap1Active"]);
					// Trap 2-4 flags are updated only when trap 1 is active.
					if (g.SNMPTrap1Active)
                    {
						g.SNMPInterfaceAddress2 = collection["SNMPInterfaceAddress2"];
						g.SNMPTrapPort1 = collection["SNMPTrapPort1"][0].ToInt();

						g.SNMPTrap2Active = BoolCorrection(collection["SNMPTrap2Active"]);
						g.SNMPTrap3Active = BoolCorrection(collection["SNMPTrap3Active"]);
						g.SNMPTrap4Active = BoolCorrection(collection["SNMPTrap4Active"]);
					}
				}

				g.ModbusInterfaceActive = BoolCorrection(collection["ModbusInterfaceActive"]);
				if (g.ModbusInterfaceActive)
				{
					g.ModbusInterfaceTimeout = collection["ModbusInterfaceTimeout"][0].ToDouble();
					g.ModbusInterfacePort = collection["ModbusInterfacePort"][0].ToInt();
				}

				g.NTPInterfaceActive = BoolCorrection(collection["NTPInterfaceActive"]);
				if (g.NTPInterfaceActive)
				{
					g.NTPServerIP = collection["NTPServerIP"];
					g.NTPMinSampleRate = collection["NTPMinSampleRate"][0].ToDouble();
				}

				g.HTTPInterfaceActive = BoolCorrection(collection["HTTPInterfaceActive"]);
				if (g.HTTPInterfaceActive)
				{
					g.HTTPServiceTimeout = collection["HTTPServiceTimeout"][0].ToDouble();
				}

				g.Save();
				return PartialView("_InterfaceEditForm", s);
			}
			catch (Exception ex)
            {
				return Content("Failed. " + ex);
            }
			
			
        }

		[Authorize]
		public ActionResult LoadSensorReadings(long id, DateTime messagedate, string location, int count)
        {
			List<DataMessage> messages = new List<DataMessage>();

			// "bottom" loads older messages up to messagedate, asking for count+1 and dropping the
			// first one. "top" loads newer ones and drops the last. Any other location returns an
			// empty list.
			if (location.ToLower() == "bottom")
			{
				messages = DataMessage.LoadBySensorandDateRange(id, messagedate.AddYears(-100), messagedate, count + 1, Guid.Empty);

				// Fewer than two results means nothing new besides the dropped entry, so "Nothing"
				// is returned.
				if (messages.Count > 1)
				{
					// The new bottom anchor is taken before the first entry is removed.
					ViewBag.BottomMessageDate = messages.LastOrDefault().MessageDate;
					messages.Remove(messages.FirstOrDefault());
				}
				else
				{
					return Content("Nothing");
				}
			}
			else if (location.ToLower() == "top")
			{

				messages = DataMessage.LoadBySensorandDateRange(id, messagedate, messagedate.AddYears(100), count, Guid.Empty);

				if (messages.Count > 1)
				{
					ViewBag.TopMessageDate = messages.FirstOrDefault().MessageDate;
					messages.Remove(messages[messages.Count - 1]);
				}
				else
				{
					return Content("Nothing");
				}
			}

			return PartialView("_SensorReadingsList", messages);
		}

		/// <summary>
		/// Treats "on" (the value a plain HTML checkbox posts) or "true", in any letter case, as
		/// true; null, empty and every other value give false.
		/// </summary>
		public bool BoolCorrection(string value)
        {
			if (string.IsNullOrEmpty(value))
            {
				return false;
            }

			if (value.ToLower() == "on" || value.ToLower() == "true") return true;

			return false;
        }


	}
}
