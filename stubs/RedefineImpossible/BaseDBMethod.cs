// Stand-in for the RedefineImpossible data-access library (not served): SQL methods declared with [DBMethodBody].
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace RedefineImpossible
{
    /// <summary>
    /// A SQL text given by the [DBMethodBody] attributes of the derived class. The body tagged
    /// MySQL is run, else the only or first one. Each @Name or '@Name' placeholder is replaced by
    /// the value of the [DBMethodParam] property of that name (case-insensitive), as an escaped,
    /// invariant SQL literal: text, dates ('yyyy-MM-dd HH:mm:ss') and Guids quoted, bools 1/0,
    /// null as NULL.
    /// </summary>
    public class BaseDBMethod
    {
        // '@Name' (quotes included) or a bare @Name; the whole identifier is taken, so a name
        // that is a prefix of a longer one never matches inside it.
        private static readonly Regex Placeholder = new Regex(@"'@(?<quoted>\w+)'|(?<![\w@])@(?<bare>\w+)", RegexOptions.Compiled);

        public BaseDBMethod()
        {
        }

        public void Execute()
        {
            Database.ExecuteNonQuery(BuildCommandText());
        }

        /// <summary>
        /// The first result set of the body, or an empty table when it returns none.
        /// </summary>
        public DataTable ToDataTable()
        {
            return Database.FillTable(BuildCommandText(), null);
        }

        private string BuildCommandText()
        {
            var bodies = GetType().GetCustomAttributes<DBMethodBodyAttribute>(false).ToList();
            if (bodies.Count == 0)
                throw new InvalidOperationException(GetType().FullName + " has no [DBMethodBody].");
            DBMethodBodyAttribute body = bodies.FirstOrDefault(b => b.DBMS == DBMS.MySQL) ?? bodies[0];

            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var param = property.GetCustomAttribute<DBMethodParamAttribute>(true);
                if (param != null)
                    values[param.Name] = property.GetValue(this);
            }

            return Placeholder.Replace(body.Body, match =>
            {
                bool quoted = match.Groups["quoted"].Success;
                string name = quoted ? match.Groups["quoted"].Value : match.Groups["bare"].Value;
                object value;
                if (!values.TryGetValue(name, out value))
                    return match.Value;
                return ToLiteral(value, quoted);
            });
        }

        /// <summary>
        /// A placeholder written in quotes keeps them for every value except NULL and binary.
        /// </summary>
        private static string ToLiteral(object value, bool quoted)
        {
            if (value == null || value == DBNull.Value)
                return "NULL";
            if (value is byte[])
                return "X'" + Convert.ToHexString((byte[])value) + "'";
            if ((value is double && !double.IsFinite((double)value)) || (value is float && !float.IsFinite((float)value)))
                return "NULL";

            string text = ToText(value);
            if (quoted || value is string || value is char || value is DateTime || value is DateTimeOffset || value is Guid || value is TimeSpan)
                return "'" + text.Replace("\\", "\\\\").Replace("'", "''") + "'";
            return text;
        }

        private static string ToText(object value)
        {
            if (value is bool)
                return (bool)value ? "1" : "0";
            if (value is DateTime)
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is DateTimeOffset)
                return ((DateTimeOffset)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is Guid)
                return ((Guid)value).ToString("D");
            if (value is Enum)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (value is double)
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is float)
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable)
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
    }
}
