// Stand-in for the RedefineImpossible data-access library (not served): the base class of mapped entities.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using MySqlConnector;

namespace RedefineImpossible
{
    /// <summary>
    /// An entity mapped with [DBClass] and [DBProp]. A long primary key of long.MinValue means
    /// "not saved yet": Save inserts the row and writes the generated id back. Any other key is
    /// updated, or inserted with that key when no row has it (caller-assigned keys).
    /// </summary>
    public abstract class BaseDBObject
    {
        #region Mapping

        internal class Column
        {
            public string Name;
            public PropertyInfo Property;
            public DBPropAttribute Attribute;
        }

        internal class Mapping
        {
            public string Table;
            /// <summary>Every mapped property, in declaration order (loads set them all).</summary>
            public List<Column> Columns = new List<Column>();
            /// <summary>One entry per column name; a column mapped twice is written from its last mapping.</summary>
            public List<Column> WriteColumns = new List<Column>();
            public Column Key;
        }

        private static readonly ConcurrentDictionary<Type, Mapping> Mappings = new ConcurrentDictionary<Type, Mapping>();

        internal static Mapping GetMapping(Type type)
        {
            return Mappings.GetOrAdd(type, BuildMapping);
        }

        private static Mapping BuildMapping(Type type)
        {
            var dbClass = type.GetCustomAttribute<DBClassAttribute>(true);
            if (dbClass == null)
                throw new InvalidOperationException(type.FullName + " has no [DBClass] attribute.");

            var mapping = new Mapping { Table = dbClass.TableName };
            var writeIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = property.GetCustomAttribute<DBPropAttribute>(true);
                if (attribute == null)
                    continue;

                var column = new Column { Name = attribute.ColumnName, Property = property, Attribute = attribute };
                mapping.Columns.Add(column);

                if (attribute.IsPrimaryKey || (attribute.IsGuidPrimaryKey && mapping.Key == null))
                    mapping.Key = column;

                int index;
                if (writeIndex.TryGetValue(column.Name, out index))
                    mapping.WriteColumns[index] = column;
                else
                {
                    writeIndex[column.Name] = mapping.WriteColumns.Count;
                    mapping.WriteColumns.Add(column);
                }
            }

            if (mapping.Key == null)
                throw new InvalidOperationException(type.FullName + " has no primary key [DBProp].");
            return mapping;
        }

        internal static string Quote(string identifier)
        {
            return "`" + identifier.Replace("`", "``") + "`";
        }

        private bool KeyIsGuid
        {
            get { return GetMapping(GetType()).Key.Property.PropertyType == typeof(Guid); }
        }

        #endregion

        #region Load

        /// <summary>
        /// The row with this primary key, or null.
        /// </summary>
        public static T Load<T>(long id) where T : BaseDBObject
        {
            return LoadByKey<T>(id);
        }

        public static T Load<T>(Guid id) where T : BaseDBObject
        {
            return LoadByKey<T>(id.ToString());
        }

        private static T LoadByKey<T>(object id) where T : BaseDBObject
        {
            Mapping mapping = GetMapping(typeof(T));
            string sql = "SELECT * FROM " + Quote(mapping.Table) + " WHERE " + Quote(mapping.Key.Name) + " = @id LIMIT 1";
            DataTable table = Database.FillTable(sql, new[] { new MySqlParameter("@id", id) });
            return Load<T>(table).FirstOrDefault();
        }

        /// <summary>
        /// Every row, ordered by primary key; never null.
        /// </summary>
        public static List<T> LoadAll<T>() where T : BaseDBObject
        {
            Mapping mapping = GetMapping(typeof(T));
            string sql = "SELECT * FROM " + Quote(mapping.Table) + " ORDER BY " + Quote(mapping.Key.Name);
            return Load<T>(Database.FillTable(sql, null));
        }

        /// <summary>
        /// The rows whose column holds the value, ordered by primary key; never null.
        /// </summary>
        public static List<T> LoadByForeignKey<T>(string column, long value) where T : BaseDBObject
        {
            Mapping mapping = GetMapping(typeof(T));
            string sql = "SELECT * FROM " + Quote(mapping.Table) + " WHERE " + Quote(column) + " = @value ORDER BY " + Quote(mapping.Key.Name);
            return Load<T>(Database.FillTable(sql, new[] { new MySqlParameter("@value", value) }));
        }

        /// <summary>
        /// One object per row. Mapped columns are assigned through the property setters; columns
        /// nothing maps are ignored, and NULL leaves the property's default.
        /// </summary>
        public static List<T> Load<T>(DataTable table) where T : BaseDBObject
        {
            var result = new List<T>();
            if (table == null)
                return result;

            Mapping mapping = GetMapping(typeof(T));
            var present = mapping.Columns.Where(c => table.Columns.Contains(c.Name) && c.Property.GetSetMethod(true) != null).ToList();
            foreach (DataRow row in table.Rows)
            {
                var item = (T)Activator.CreateInstance(typeof(T), true);
                foreach (Column column in present)
                {
                    object value = row[column.Name];
                    if (value == null || value == DBNull.Value)
                        continue;
                    column.Property.SetValue(item, FromDatabase(value, column.Property.PropertyType));
                }
                result.Add(item);
            }
            return result;
        }

        internal static object FromDatabase(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return Enum.ToObject(type, value is string ? long.Parse((string)value, CultureInfo.InvariantCulture) : Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (type == typeof(Guid))
                return value is byte[] ? new Guid((byte[])value) : Guid.Parse(value.ToString());
            if (type == typeof(bool))
                return value is string ? ((string)value).ToBool() : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            if (type == typeof(byte[]))
                return Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(string))
                return value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Save and Delete

        /// <summary>
        /// The long primary key, or long.MinValue for a class keyed by a Guid.
        /// </summary>
        public long PrimaryKeyValue
        {
            get
            {
                Column key = GetMapping(GetType()).Key;
                if (key.Property.PropertyType == typeof(Guid))
                    return long.MinValue;
                return Convert.ToInt64(key.Property.GetValue(this), CultureInfo.InvariantCulture);
            }
        }

        public virtual void Save()
        {
            Mapping mapping = GetMapping(GetType());
            Column key = mapping.Key;
            var columns = mapping.WriteColumns.Where(c => c != key && c.Attribute.AutoUpdate).ToList();

            if (KeyIsGuid)
            {
                if ((Guid)key.Property.GetValue(this) == Guid.Empty)
                {
                    key.Property.SetValue(this, Guid.NewGuid());
                    Insert(mapping, columns, true);
                    return;
                }
            }
            else if (PrimaryKeyValue == long.MinValue)
            {
                long id = Insert(mapping, columns, false);
                key.Property.SetValue(this, FromDatabase(id, key.Property.PropertyType));
                return;
            }

            // A caller-assigned key: update the row, or insert it with that key when it is absent.
            var parameters = new List<MySqlParameter>();
            var sets = new List<string>();
            for (int i = 0; i < columns.Count; i++)
            {
                sets.Add(Quote(columns[i].Name) + " = @p" + i);
                parameters.Add(new MySqlParameter("@p" + i, ToDatabase(columns[i])));
            }
            if (sets.Count == 0)
                sets.Add(Quote(key.Name) + " = " + Quote(key.Name));
            parameters.Add(new MySqlParameter("@key", ToDatabase(key)));

            string sql = "UPDATE " + Quote(mapping.Table) + " SET " + string.Join(", ", sets) + " WHERE " + Quote(key.Name) + " = @key";
            if (Database.ExecuteNonQuery(sql, parameters) == 0)
                Insert(mapping, columns, true);
        }

        private long Insert(Mapping mapping, List<Column> columns, bool withKey)
        {
            var all = withKey ? new[] { mapping.Key }.Concat(columns).ToList() : columns;
            var parameters = new List<MySqlParameter>();
            for (int i = 0; i < all.Count; i++)
                parameters.Add(new MySqlParameter("@p" + i, ToDatabase(all[i])));

            string sql = "INSERT INTO " + Quote(mapping.Table)
                + " (" + string.Join(", ", all.Select(c => Quote(c.Name))) + ")"
                + " VALUES (" + string.Join(", ", parameters.Select(p => p.ParameterName)) + ")";
            return Database.ExecuteInsert(sql, parameters);
        }

        public virtual void Delete()
        {
            Mapping mapping = GetMapping(GetType());
            string sql = "DELETE FROM " + Quote(mapping.Table) + " WHERE " + Quote(mapping.Key.Name) + " = @key";
            Database.ExecuteNonQuery(sql, new[] { new MySqlParameter("@key", ToDatabase(mapping.Key)) });
        }

        /// <summary>
        /// The property's value as written: enums as numbers, Guids as text, and a null string or
        /// byte[] of a column declared AllowNull = false as empty.
        /// </summary>
        private object ToDatabase(Column column)
        {
            object value = column.Property.GetValue(this);
            Type type = Nullable.GetUnderlyingType(column.Property.PropertyType) ?? column.Property.PropertyType;
            if (value == null)
            {
                if (!column.Attribute.AllowNull && type == typeof(string))
                    return string.Empty;
                if (!column.Attribute.AllowNull && type == typeof(byte[]))
                    return new byte[0];
                return DBNull.Value;
            }
            if (type.IsEnum)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is Guid)
                return value.ToString();
            if (value is bool)
                return (bool)value ? 1 : 0;
            return value;
        }

        #endregion
    }
}
