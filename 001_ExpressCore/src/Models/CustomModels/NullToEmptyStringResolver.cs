/*
 * A Newtonsoft.Json contract resolver that makes serialization write null string properties as
 * empty strings. Each property's JsonProperty is built by the base class, and then a
 * reflection-based value provider is swapped in that substitutes "" when the value is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Serialization;

namespace Express_Core.Models.CustomModels
{
    /// <summary>
    /// Every public instance property that is not an indexer gets the wrapping value provider, so
    /// null strings are written as "" instead of null.
    /// </summary>
    public class NullToEmptyStringResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            // Only public instance properties are gathered, so public fields never appear in the
            // contract. Indexers are dropped because they need arguments to read.
            return type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                       .Where(p => p.GetIndexParameters().Length == 0)
                       .Select(p => {
                           // The base call keeps the usual naming and attribute handling; only the
                           // value provider is replaced.
                           var jp = base.CreateProperty(p, memberSerialization);
                           jp.ValueProvider = new NullToEmptyStringValueProvider(p);
                           return jp;
                       }).ToList();
        }
    }

    public class NullToEmptyStringValueProvider : IValueProvider
    {
        System.Reflection.PropertyInfo _MemberInfo;
        public NullToEmptyStringValueProvider(System.Reflection.PropertyInfo memberInfo)
        {
            _MemberInfo = memberInfo;
        }

        public object GetValue(object target)
        {
            object result = _MemberInfo.GetValue(target);
            // Only string-typed properties are rewritten. A null list or nested object is still
            // written as null.
            if (_MemberInfo.PropertyType == typeof(string) && result == null) result = "";
            return result;
        }

        public void SetValue(object target, object value)
        {
            // Writes pass straight through, so reading JSON back does not turn empty strings into
            // null.
            _MemberInfo.SetValue(target, value);
        }
    }
}
