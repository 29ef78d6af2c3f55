/*
 * Maps the Plugin table through the attribute-driven base object, and starts, tracks and stops the
 * plugin assemblies that the table lists. StartPlugins reads the active rows through the nested
 * LoadActive query. For each row it loads the file's bytes as an assembly and creates an instance
 * of the named class. If that instance implements IExpressPlugin, it is started and kept in a
 * static list, which StopPlugins later walks. Plugin_AssemblyResolve matches the AssemblyResolve
 * handler signature and looks for a requested dll in a Plugins folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Express_Core_Interfaces;
using RedefineImpossible;

namespace Express_Core.Models
{
	[DBClass("Plugin")]
	public class Plugin : BaseDBObject
	{
		/// <summary>
		/// Starts at long.MinValue until a key is set or loaded.
		/// </summary>
		private long _PluginID = long.MinValue;
		[DBProp("PluginID", IsPrimaryKey = true)]
		public long PluginID
		{
			get { return _PluginID; }
			set { _PluginID = value; }
		}

		private string _Name = string.Empty;
		[DBProp("Name", MaxLength = 255, AllowNull = true)]
		public string Name
		{
			get { return _Name; }
			// A null is stored as an empty string, so the getter never returns null; the Svg, Url,
			// Class and Path setters below do the same.
			set { if (value == null) { _Name = string.Empty; return; } _Name = value; }
		}

		private string _Svg = string.Empty;
		[DBProp("Svg", AllowNull = true)]
		public string Svg
		{
			get { return _Svg; }
			set { if (value == null) { _Svg = string.Empty; return; } _Svg = value; }
		}

		private string _Url = string.Empty;
		[DBProp("Url", AllowNull = true)]
		public string Url
		{
			get { return _Url; }
			set { if (value == null) { _Url = string.Empty; return; } _Url = value; }
		}

		private string _Class = string.Empty;
		[DBProp("Class", MaxLength = 255, AllowNull = true)]
		public string Class
		{
			get { return _Class; }
			set { if (value == null) { _Class = string.Empty; return; } _Class = value; }
		}

		private string _Path = string.Empty;
		[DBProp("Path", MaxLength = 255, AllowNull = true)]
		public string Path
		{
			get { return _Path; }
			set { if (value == null) { _Path = string.Empty; return; } _Path = value; }
		}

		private bool _IsActive = false;
		[DBProp("IsActive", AllowNull = false, DefaultValue = false)]
		public bool IsActive
		{
			get { return _IsActive; }
			set { _IsActive = value; }
		}

		private bool _IsOemPlugin = false;
		[DBProp("IsOemPlugin", AllowNull = false, DefaultValue = false)]
		public bool IsOemPlugin
		{
			get { return _IsOemPlugin; }
			set { _IsOemPlugin = value; }
		}

		public static Plugin Load(long id)
		{
			return BaseDBObject.Load<Plugin>(id);
		}

		public static List<Plugin> LoadAll()
		{
			return BaseDBObject.LoadAll<Plugin>();
		}

		/// <summary>
		/// The SQL text and method name are bound by attributes; the constructor fills Result from
		/// ToDataTable, so each new instance yields its own list.
		/// </summary>
		[DBMethodBody(DBMS.SqlServer, "SELECT * FROM Plugin WHERE IsActive = 1;")]
		[DBMethod("Plugin_LoadActive")]
		internal class LoadActive : BaseDBMethod
		{
			public List<Plugin> Result { get; private set; }

			public LoadActive()
			{
				Result = BaseDBObject.Load<Plugin>(ToDataTable());
			}
		}

		public static List<Plugin> LoadAllActive()
		{
			return new Plugin.LoadActive().Result;
		}

		/// <summary>
		/// Shared across all callers; StartPlugins replaces it and StopPlugins reads it.
		/// </summary>
		private static List<IExpressPlugin> activePlugins = new List<IExpressPlugin>();

		public static void StartPlugins(PluginHelper pluginHelper)
		{
			// This local shadows the static field: it holds the database rows, while the static
			// list receives the created plugin instances.
			List<Plugin> activePlugins = Plugin.LoadAllActive();
			// Starting again replaces the list, so StopPlugins reaches only the instances from the
			// latest call.
			Plugin.activePlugins = new List<IExpressPlugin>();
			foreach (Plugin plugin in activePlugins)
			{
				try
				{
					// The stored path is tried as given first, then appended to
					// ExpressUtil.RootPath by plain string concatenation; if both are missing, the
					// row is skipped.
					var filePath = plugin.Path;
					if (!System.IO.File.Exists(filePath))
					{
						filePath = ExpressUtil.RootPath + plugin.Path;
						if (!System.IO.File.Exists(filePath))
						{
							System.Console.WriteLine("Plugin file not found: " + plugin.Path);
							continue;
						}
					}
					// Loading from bytes yields an assembly with no file location on disk.
					System.Reflection.Assembly a = System.Reflection.Assembly.Load(System.IO.File.ReadAllBytes(filePath));
					// GetType returns null for an unknown class name; CreateInstance then throws,
					// which the catch below logs.
					System.Type type = a.GetType(plugin.Class);
					object instance = System.Activator.CreateInstance(type);
					// An instance that does not implement IExpressPlugin is created and then
					// dropped without being started.
					if (instance is IExpressPlugin)
					{
						(instance as IExpressPlugin).StartPlugin(pluginHelper);
						Plugin.activePlugins.Add(instance as IExpressPlugin);
					}

				}
				catch (Exception ex)
				{
					// Each plugin fails alone: the error is logged and the loop moves on to the
					// next row.
					Express_Core.ExtentionMethods.Log(ex, "Plugin.StartServer Failed");
				}
			}
		}

		public static void StopPlugins()
		{
			// Each stop call has its own try, so one throwing plugin does not skip the rest; the
			// list is not cleared afterwards.
			foreach (IExpressPlugin ep in Plugin.activePlugins)
			{
				try
				{
					ep.StopPlugin();
				}
				catch (Exception ex)
				{
					Express_Core.ExtentionMethods.Log(ex, "Plugin.StopServer Failed");
				}
			}
		}

		public static Assembly Plugin_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			// The display name is cut at its first comma and given a .dll suffix, e.g. "Foo.Bar,
			// Culture=neutral" becomes "Foo.Bar.dll"; a comma at index 0 is not stripped.
			string name = args.Name;
			if (name.IndexOf(',') > 0)
			{
				name = name.Substring(0, name.IndexOf(','));
			}
			// EndsWith is case-sensitive here, so a name ending in ".DLL" gets ".dll" appended.
			if (!name.EndsWith(".dll"))
			{
				name = name + ".dll";
			}
			bool assemblyFound = false;
			string filePath = System.IO.Path.Combine("Plugins", name);

			//Look in the "Plugins" subfolder relative to the working directory first
			if (System.IO.File.Exists(filePath))
			{
				assemblyFound = true;
			}
			else
			{
				//Get current exe assembly
				Assembly execAssembly = Assembly.GetExecutingAssembly();

				//Remove beginning and end sections from the filePath for project properties assembly
				string rootPath = execAssembly.CodeBase.Replace("file:///", "")
					.Replace(execAssembly.GetName().Name + ".dll", "")
					.Replace(execAssembly.GetName().Name + ".DLL", "")
					.Replace(execAssembly.GetName().Name + ".exe", "")
					.Replace(execAssembly.GetName().Name + ".EXE", "")
					.Replace("/", "\\");

				//Build Plugin subdirectory path
				filePath = System.IO.Path.Combine(rootPath + "Plugins", name);

				//Test Plugin Subdirectory
				if (System.IO.File.Exists(filePath))
				{
					assemblyFound = true;
				}
			}

			//If we found it , try and load it
			if (assemblyFound)
			{
				// Uses the same byte loading as StartPlugins, whichever folder matched.
				Assembly assembly = System.Reflection.Assembly.Load(System.IO.File.ReadAllBytes(filePath));
				return assembly;
			}

			// Returning null tells the runtime that this handler could not resolve the assembly.
			return null;
		}
	}
}
