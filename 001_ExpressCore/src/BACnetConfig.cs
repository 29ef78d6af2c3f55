/*
 * Stores key/name/value records in the BACnetConfig table and looks them up by key through a list
 * cached for two minutes. List loads every row once per cache window, and Find and FindValue
 * search that list. When no row matches, Find returns an unsaved blank record with the key filled
 * in. AppSettings reads the application config file first and falls back to this table.
 * SetAppSettings writes through Find and Save, so an unknown key becomes an insert, which also
 * drops the cached list.
 */
using RedefineImpossible;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Express_Core
{
    [DBClass("BACnetConfig")]
    public class BACnetConfig : BaseDBObject
    {
        /// <summary>
        /// long.MinValue marks a record that has not been stored yet; Save compares against it to
        /// tell an insert from an update.
        /// </summary>
        private long _BACnetConfigID = long.MinValue;
        private string _Key = string.Empty;
        private string _Name = string.Empty;
        private string _Value = string.Empty;

        #region Properties

        [DBProp("BACnetConfigID", IsPrimaryKey = true)]
        public long BACnetConfigID
        {
            get { return _BACnetConfigID; }
            set { _BACnetConfigID = value; }
        }

        [DBProp("Key", MaxLength = 255)]
        public string Key
        {
            get { return _Key; }
            set
            {
                // Null is stored as an empty string, so Key never returns null; Name and Value
                // follow the same rule.
                if (value == null)
                {
                    _Key = string.Empty;
                    return;
                }
                _Key = value;
            }
        }

        [DBProp("Name", MaxLength = 255)]
        public string Name
        {
            get { return _Name; }
            set
            {
                if (value == null)
                {
                    _Name = string.Empty;
                    return;
                }
                _Name = value;
            }
        }

        [DBProp("Value", MaxLength = 255)]
        public string Value
        {
            get { return _Value; }
            set
            {
                if (value == null)
                {
                    _Value = string.Empty;
                    return;
                }
                _Value = value;
            }
        }

        #endregion

        #region Methods

        #region Load

        public static BACnetConfig Load(long ID)
        {
            return Load<BACnetConfig>(ID);
        }

        #endregion //End Load Methods

        #region LoadAll

        public static List<BACnetConfig> LoadAll()
        {
            return LoadAll<BACnetConfig>();
        }

        #endregion //End LoadAll Methods

        #region GetData Methods

        /// <summary>
        /// On a cache miss every row is loaded and cached for two minutes, so a lookup can run a
        /// full table load at most once per window.
        /// </summary>
        private static List<BACnetConfig> List
        {
            get
            {
                // Save and Delete remove this same cache key, which forces the next access to
                // reload all rows.
                List<BACnetConfig> list = TimedCache.RetrieveObject<List<BACnetConfig>>("CachedConfig_DataList");

                if (list == null)
                {
                    list = BACnetConfig.LoadAll();
                    TimedCache.AddObjectToCach("CachedConfig_DataList", list, new TimeSpan(0, 2, 0));
                }

                return list;
            }
        }

        /// <summary>
        /// The key must match exactly, with case. A missing key yields a new record whose ID is
        /// long.MinValue and whose Value is empty, so saving it inserts a row.
        /// </summary>
        public static BACnetConfig Find(string key)
        {
            var data = List.Where(cd => cd.Key == key).FirstOrDefault();

            if (data == null)
            {
                data = new BACnetConfig();
                data.Key = key;
            }

            return data;
        }

        /// <summary>
        /// An unknown key gives an empty string, because the blank record from Find has an empty
        /// Value.
        /// </summary>
        public static string FindValue(string key)
        {
            return Find(key).Value;
        }


        #endregion //End GetData Methods

        #region Save
        public override void Save()
        {
            // Only inserts clear the cache, after the row is written. An update to an existing row
            // can stay unseen by Find for up to two minutes.
            bool inserting = BACnetConfigID == long.MinValue;
            base.Save();
            if (inserting)
                TimedCache.RemoveObject("CachedConfig_DataList");
        }
        #endregion //End Save Methods

        #region Delete 
        public override void Delete()
        {
            // The cached list is dropped before the row is removed, so the next lookup reloads
            // from the table.
            TimedCache.RemoveObject("CachedConfig_DataList");
            base.Delete();
        }
        #endregion //End Delete Methods
        #region AppSettings 
        /// <summary>
        /// The config file wins. The table is read only when the file's value is missing or empty,
        /// and the result is never null; a key absent from both gives "".
        /// </summary>
        public static string AppSettings(string key)
        {
            string returnValue = ConfigurationManager.AppSettings[key];

            if (String.IsNullOrEmpty(returnValue))
            {
                returnValue = FindValue(key);
                if (String.IsNullOrEmpty(returnValue))
                {
                    return "";
                }
            }

            return returnValue;
        }

        /// <summary>
        /// defaultValue is returned only when both the config file and the table give an empty
        /// value.
        /// </summary>
        public static string AppSettings(string key, string defaultValue)
        {
            string returnValue = AppSettings(key);
            if (string.IsNullOrEmpty(returnValue))
            {
                return defaultValue;
            }
            return returnValue;
        }

        public static void SetAppSettings(string key, string value)
        {
            // Saving to database rather than setting to an xml config file.
            var CD = BACnetConfig.Find(key);
            // For an existing key this updates the cached record and its row. For a new key Find's
            // blank record is inserted, and the insert clears the cache.
            CD.Value = value;
            CD.Save();
        }
        #endregion
        /// <summary>
        /// The result does not depend on this instance. It reads the "BACnet" record through the
        /// cache and converts its Value with ToBool, so a missing key goes through ToBool as an
        /// empty string.
        /// </summary>
        public bool IsEnabled()
        {
            return BACnetConfig.Find("BACnet").Value.ToBool();
        }

        #endregion
    }
}
