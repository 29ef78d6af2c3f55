using RedefineImpossible;

namespace Express_Core.Models
{
    /// <summary>
    /// A sensor application (the kind of reading a sensor reports), keyed by its application ID.
    /// </summary>
    [DBClass("Application")]
    public class Application : BaseDBObject
    {
        private long _ApplicationID = long.MinValue;
        private string _Name = string.Empty;

        [DBProp("ApplicationID", IsPrimaryKey = true)]
        public long ApplicationID
        {
            get { return _ApplicationID; }
            set { _ApplicationID = value; }
        }

        [DBProp("Name", MaxLength = 255)]
        public string Name
        {
            get { return _Name; }
            set { _Name = value ?? string.Empty; }
        }

        /// <summary>
        /// Null when no row has the ID.
        /// </summary>
        public static Application Load(long id)
        {
            return Load<Application>(id);
        }
    }
}
