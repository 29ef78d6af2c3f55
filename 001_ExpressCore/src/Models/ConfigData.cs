using RedefineImpossible;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Express_Core.Models
{
    /// <summary>
    /// Key/value settings of the program, stored in the ConfigData table and read through a shared
    /// two-minute cache.
    /// </summary>
    [DBClass("ConfigData")]
    public class ConfigData : BaseDBObject
    {
        internal const string CacheKey = "CachedConfigData_DataList";

        /// <summary>
        /// long.MinValue marks a row that has not been saved yet.
        /// </summary>
        private long _ConfigDataID = long.MinValue;
        private string _KeyName = string.Empty;
        private string _Value = string.Empty;

        #region Properties

        [DBProp("ConfigDataID", IsPrimaryKey = true)]
        public long ConfigDataID
        {
            get { return _ConfigDataID; }
            set { _ConfigDataID = value; }
        }

        [DBProp("KeyName", AllowNull = false, MaxLength = 255)]
        public string KeyName
        {
            get { return _KeyName; }
            set { _KeyName = value ?? string.Empty; }
        }

        /// <summary>
        /// Null is stored as empty, so Value and FindValue never return null.
        /// </summary>
        [DBProp("Value")]
        public string Value
        {
            get { return _Value; }
            set { _Value = value ?? string.Empty; }
        }

        #endregion

        #region Load

        public static ConfigData Load(long ID)
        {
            return Load<ConfigData>(ID);
        }

        public static List<ConfigData> LoadAll()
        {
            return LoadAll<ConfigData>();
        }

        #endregion

        #region GetData Methods

        private static List<ConfigData> List
        {
            get
            {
                List<ConfigData> list = TimedCache.RetrieveObject<List<ConfigData>>(CacheKey);
                if (list == null)
                {
                    list = ConfigData.LoadAll();
                    TimedCache.AddObjectToCach(CacheKey, list, new TimeSpan(0, 2, 0));
                }
                return list;
            }
        }

        /// <summary>
        /// Never null: a missing key yields an unsaved object with an empty Value, which Save inserts.
        /// </summary>
        public static ConfigData Find(string key)
        {
            var data = List.Where(cd => cd.KeyName == key).FirstOrDefault();
            if (data == null)
            {
                data = new ConfigData();
                data.KeyName = key;
            }
            return data;
        }

        /// <summary>
        /// The stored value, or "" when the key is missing.
        /// </summary>
        public static string FindValue(string key)
        {
            return Find(key).Value;
        }

        #endregion

        #region Save and Delete

        // Both clear the cache afterwards, so the next Find reads the table again.

        public override void Save()
        {
            base.Save();
            TimedCache.RemoveObject(CacheKey);
        }

        public override void Delete()
        {
            base.Delete();
            TimedCache.RemoveObject(CacheKey);
        }

        #endregion

        #region AppSettings

        /// <summary>
        /// The application config file first, then the table, else "".
        /// </summary>
        public static string AppSettings(string key)
        {
            string returnValue = ConfigurationManager.AppSettings[key];
            if (String.IsNullOrEmpty(returnValue))
            {
                returnValue = FindValue(key);
                if (String.IsNullOrEmpty(returnValue))
                    return "";
            }
            return returnValue;
        }

        public static string AppSettings(string key, string defaultValue)
        {
            string returnValue = AppSettings(key);
            if (string.IsNullOrEmpty(returnValue))
                return defaultValue;
            return returnValue;
        }

        /// <summary>
        /// Saves the value in the table, inserting the key when it is new.
        /// </summary>
        public static void SetAppSettings(string key, string value)
        {
            var data = ConfigData.Find(key);
            data.Value = value;
            data.Save();
        }

        #endregion
    }
}
