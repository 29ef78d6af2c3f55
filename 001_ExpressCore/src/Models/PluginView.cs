/*
 * Maps the PluginView table: each row is tied to a Plugin by foreign key and holds a location
 * string, content and two timestamps. LoadView answers lookups by location from a dictionary of
 * every row, kept in TimedCache under "PluginViews" and rebuilt from the table whenever the cache
 * returns null.
 */
using System;
using System.Collections.Generic;
using RedefineImpossible;

namespace Express_Core.Models
{
	[DBClass("PluginView")]
	public class PluginView : BaseDBObject
	{
		private long _PluginViewID = long.MinValue;
		[DBProp("PluginViewID", IsPrimaryKey = true)]
		public long PluginViewID
		{
			get { return _PluginViewID; }
			set { _PluginViewID = value; }
		}

		private long _PluginID = long.MinValue;
		[DBProp("PluginID"), DBForeignKey("Plugin", "PluginID")]
		public long PluginID
		{
			get { return _PluginID; }
			set { _PluginID = value; }
		}

		private string _Location = string.Empty;
		[DBProp("Location", MaxLength = 255, AllowNull = true)]
		public string Location
		{
			get { return _Location; }
			// Unlike the Plugin setters, these setters store null as given.
			set { _Location = value; }
		}

		private string _Content = string.Empty;
		[DBProp("Content", MaxLength = int.MaxValue, AllowNull = true)]
		public string Content
		{
			get { return _Content; }
			set { _Content = value; }
		}

		private DateTime _LastModified = DateTime.MinValue;
		[DBProp("LastModified")]
		public DateTime LastModified
		{
			get { return _LastModified; }
			set { _LastModified = value; }
		}

		private DateTime _LastRequested = DateTime.MinValue;
		[DBProp("LastRequested")]
		public DateTime LastRequested
		{
			get { return _LastRequested; }
			set { _LastRequested = value; }
		}

		public static PluginView Load(long id)
		{
			return BaseDBObject.Load<PluginView>(id);
		}

		public static List<PluginView> LoadByPluginID(long pluginID)
		{
			return BaseDBObject.LoadByForeignKey<PluginView>("PluginID", pluginID);
		}

		public static PluginView LoadView(string location)
		{
			// A null result means the entry is absent or has expired, which triggers a full reload
			// of the table below.
			Dictionary<string, PluginView> cachedViews = TimedCache.RetrieveObject<Dictionary<string, PluginView>>("PluginViews");
			if (cachedViews is null)
			{
				cachedViews = new Dictionary<string, PluginView>();
				List<PluginView> views = BaseDBObject.LoadAll<PluginView>();
				foreach (PluginView v in views)
				{
					// Add throws on a duplicate or null Location; the exception escapes before
					// caching, so the next call tries the full load again.
					cachedViews.Add(v.Location, v);
				}
				//Cache it for 10 minutes.
				TimedCache.AddObjectToCach("PluginViews", cachedViews, new TimeSpan(0, 10, 0));
			}
			// An unknown location returns null; rows added to the table appear here only after the
			// cache expires and is rebuilt.
			if (cachedViews.ContainsKey(location))
			{
				return cachedViews[location];
			}
			return null;
		}
	}
}
