/*
 * A database-mapped name for one data index of a SensorDisplay, linked by SensorDisplayID. Its
 * static loaders go through BaseDBObject's generic Load, LoadAll and LoadByForeignKey.
 * SensorDisplayComputation also keys on SensorDisplayID and DataIndex, so a display's named data
 * and its computations line up by those two values.
 */
using Newtonsoft.Json;
using RedefineImpossible;
using System.Collections.Generic;

namespace Express_Core.Models
{
    [DBClass("SensorDisplayDatum")]
    public class SensorDisplayDatum :BaseDBObject
    {
        #region Private Members

        /// <summary>
        /// Ids and DataIndex start at their type's minimum on a new instance, so an unset index
        /// reads as int.MinValue rather than 0.
        /// </summary>
        private long _SensorDisplayDatumID = long.MinValue;
        private long _SensorDisplayID = long.MinValue;
        private int _DataIndex = int.MinValue;
        private string _Name = string.Empty;

        #endregion

        #region Public Properties

        [DBProp("SensorDisplayDatumID", IsPrimaryKey = true)]
        public long SensorDisplayDatumID
        {
            get { return _SensorDisplayDatumID; }
            set
            {
                _SensorDisplayDatumID = value;
            }
        }
        [DBProp("SensorDisplayID", AllowNull = false)]
        public long SensorDisplayID
        {
            get { return _SensorDisplayID; }
            set
            {
                _SensorDisplayID = value;
            }
        }

        [DBProp("DataIndex", AllowNull = false)]
        public int DataIndex
        {
            get { return _DataIndex; }
            set
            {
                _DataIndex = value;
            }
        }

        /// <summary>
        /// The column length is given as 225, not the 255 used by other strings in these models.
        /// The setter stores null as empty.
        /// </summary>
        [DBProp("Name", MaxLength = 225)]
        public string Name
        {
            get { return _Name; }
            set
            {
                if (value == null)
                    _Name = string.Empty;
                else
                    _Name = value;
            }
        }
        #endregion

        #region Public Methods
        public static SensorDisplayDatum Load(long id)
        {
            return BaseDBObject.Load<SensorDisplayDatum>(id);
        }

        public static List<SensorDisplayDatum> LoadAll()
        {
            return BaseDBObject.LoadAll<SensorDisplayDatum>();
        }

        /// <summary>
        /// Filters through LoadByForeignKey on the SensorDisplayID column. SensorDisplay's own
        /// application filters instead load every row and filter in memory.
        /// </summary>
        public static List<SensorDisplayDatum> LoadAllBySensorDisplayID(long id)
        {
            return  BaseDBObject.LoadByForeignKey<SensorDisplayDatum>("SensorDisplayID", id);
        }
        #endregion

    }
}
