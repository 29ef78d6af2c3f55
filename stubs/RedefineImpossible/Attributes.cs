// Stand-in for the RedefineImpossible data-access library (not served): mapping attributes and the DBMS enum.
using System;

namespace RedefineImpossible
{
    /// <summary>
    /// The database dialect a [DBMethodBody] text is written for. The spellings of one dialect are equal.
    /// </summary>
    public enum DBMS
    {
        MySQL = 1,
        MySql = 1,
        SQLServer = 2,
        SQLserver = 2,
        SqlServer = 2
    }

    /// <summary>
    /// Names the table a BaseDBObject class maps.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DBClassAttribute : Attribute
    {
        public DBClassAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; private set; }
    }

    /// <summary>
    /// Maps a property to a column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBPropAttribute : Attribute
    {
        public DBPropAttribute(string columnName)
        {
            ColumnName = columnName;
            AllowNull = true;
            AutoUpdate = true;
        }

        public string ColumnName { get; private set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsGuidPrimaryKey { get; set; }
        public bool AllowNull { get; set; }
        public bool International { get; set; }
        /// <summary>
        /// False leaves the column out of the INSERT and UPDATE that Save writes.
        /// </summary>
        public bool AutoUpdate { get; set; }
        public int MaxLength { get; set; }
        public object DefaultValue { get; set; }
    }

    /// <summary>
    /// Records which table and column a property refers to (metadata only).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBForeignKeyAttribute : Attribute
    {
        public DBForeignKeyAttribute(string tableName, string columnName)
        {
            TableName = tableName;
            ColumnName = columnName;
        }

        public string TableName { get; private set; }
        public string ColumnName { get; private set; }
    }

    /// <summary>
    /// Names a BaseDBMethod (metadata only).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DBMethodAttribute : Attribute
    {
        public DBMethodAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The SQL text of a BaseDBMethod for one dialect; @Name and '@Name' are placeholders.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DBMethodBodyAttribute : Attribute
    {
        public DBMethodBodyAttribute(DBMS dbms, string body)
        {
            DBMS = dbms;
            Body = body;
        }

        public DBMS DBMS { get; private set; }
        public string Body { get; private set; }
    }

    /// <summary>
    /// Marks a property of a BaseDBMethod whose value fills the placeholder of that name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBMethodParamAttribute : Attribute
    {
        public DBMethodParamAttribute(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public Type Type { get; private set; }
    }
}
