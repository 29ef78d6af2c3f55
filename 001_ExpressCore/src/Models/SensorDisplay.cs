/*
 * A database-mapped record of a display option for an application, holding a display value, a
 * sample, translation text and a default flag. Its static loaders read through BaseDBObject's
 * generic Load and LoadAll, and the two application filters load every row and select in memory.
 * TranslationValueDisplay parses the stored translation text into label and data pairs, then looks
 * up a given value among the labels without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using RedefineImpossible;

namespace Express_Core.Models
{
    [DBClass("SensorDisplay")]
    public class SensorDisplay : BaseDBObject
    {
        #region Private Members

        /// <summary>
        /// Ids start at long.MinValue on a fresh instance, not at 0. The string fields start empty,
        /// and their setters turn null into empty, so they are never null.
        /// </summary>
        private long _SensorDisplayID = long.MinValue;
        private long _ApplicationID = long.MinValue;
        private string _DisplayValue = string.Empty;
        private string _DisplaySample = string.Empty;
        private string _TranslationValue = string.Empty;
        private Boolean _IsDefault = false;

        #endregion

        #region Public Properties

        [DBProp("SensorDisplayID", IsPrimaryKey = true)]
        public long SensorDisplayID
        {
            get { return _SensorDisplayID; }
            set
            {
               _SensorDisplayID = value;
            }
        }

        [DBProp("ApplicationID", AllowNull = false)]
        public long ApplicationID
        {
            get { return _ApplicationID; }
            set
            {
               _ApplicationID = value;
            }
        }

        [DBProp("DisplayValue", MaxLength = 255)]
        public string DisplayValue
        {
            get { return _DisplayValue; }
            set
            {
                if (value == null)
                    _DisplayValue = string.Empty;
                else
                    _DisplayValue = value;
            }
        }

        [DBProp("DisplaySample", MaxLength = 255)]
        public string DisplaySample
        {
            get { return _DisplaySample; }
            set
            {
                if (value == null)
                    _DisplaySample = string.Empty;
                else
                    _DisplaySample = value;
            }
        }

        /// <summary>
        /// Holds the text that TranslationValueDisplay parses. Its MaxLength is 2000, against 255
        /// for the other strings.
        /// </summary>
        [DBProp("TranslationValue", MaxLength = 2000)]
        public string TranslationValue
        {
            get { return _TranslationValue; }
            set
            {
                if (value == null)
                    _TranslationValue = string.Empty;
                else
                    _TranslationValue = value;
            }
        }

        [DBProp("IsDefault", AllowNull = false)]
        public Boolean IsDefault
        {
            get { return _IsDefault; }
            set
            {
               _IsDefault = value;
            }
        }
        #endregion

        #region Public Methods

        public static SensorDisplay Load(long ID)
        {
            return BaseDBObject.Load<SensorDisplay>(ID);
        }

        public static List<SensorDisplay> LoadAll()
        {
            return BaseDBObject.LoadAll<SensorDisplay>();
        }

        /// <summary>
        /// Loads every row and filters in memory, keeping LoadAll order. Returns an empty list, not
        /// null, when nothing matches.
        /// </summary>
        public static List<SensorDisplay> LoadByApplicationID(long id)
        {
            var saved = new List<SensorDisplay>();
            var retrieved = LoadAll();
            foreach (var item in retrieved)
            {
                if (item.ApplicationID == id)
                {
                    saved.Add(item);
                }
            }
            return saved;
        }

        /// <summary>
        /// Returns the first row in LoadAll order that has this application id and IsDefault set,
        /// or null when there is none. Any later default for the same application is ignored.
        /// </summary>
        public static SensorDisplay LoadApplicationIDDefault(long id)
        {
            var saved = new List<SensorDisplay>();
            var retrieved = LoadAll();
            foreach (var item in retrieved)
            {
                if (item.ApplicationID == id && item.IsDefault)
                {
                    saved.Add(item);
                    break;
                }
            }
            return saved.FirstOrDefault();
        }

        /// <summary>
        /// Example: the TranslationValue [{"False":"Off","True":"On"}] splits on ',' into
        /// [{"False":"Off" and "True":"On"}], and cleaning leaves False:Off and True:On. A value of
        /// "true" matches True and returns On. Both arguments must be non-null, and an unmatched
        /// value returns the text Not Found.
        /// </summary>
        public static string TranslationValueDisplay(SensorDisplay sensordisplay,string value)
        {
            var original = sensordisplay.TranslationValue;
            var list = original.Split(',');
            var translations = new List<Monnit.Datum>();
            foreach (var item in list)
            {
                Monnit.Datum trans = new Monnit.Datum();
                // Strips the wrapping [{ and }] and every double quote, so quoted labels are
                // compared by their bare text.
                var pair = item.Replace("[{","").Replace("}]","").Replace("\"","").Trim();
                // An entry without a ':' is skipped. Text after a second ':' is dropped, and a
                // ',' inside a label splits that entry in two.
                var parts = pair.Split(':');
                if (parts.Length < 2)
                    continue;
                trans.Description = parts[0].Trim();
                trans.Data =  parts[1].Trim();
                translations.Add(trans);
            }
            // Comparison is on lowercased text; if a label repeats, the first pair in the text
            // wins.
            foreach (var item in translations)
            {
                if (item.Description.ToLower() == value.ToLower())
                    return item.Data.ToString();
            }
            return "Not Found";
        }

        #endregion
    }
    /// <summary>
    /// Has False and True string properties. TranslationValueDisplay does not use it, and parses
    /// the text into Monnit.Datum pairs instead.
    /// </summary>
    public class TranslationDatum
    {
        public string False { get; set; }
        public string True { get; set; }
    }
}
