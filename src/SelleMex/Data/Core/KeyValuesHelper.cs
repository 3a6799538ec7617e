/*
 * Maps the name of each public field of obj's runtime type, static fields included, to its current
 * value by reflection; properties are not read.
 */
using System.Collections.Generic;
using System.Reflection;

namespace SelleMex.Data.Core {
    public static class KeyValuesHelper {
        public static Dictionary<string, object> ToKeyValues(object obj) {
            var dic = new Dictionary<string, object>();
            foreach (var field in obj.GetType().GetFields()) dic[field.Name] = field.GetValue(obj);
            return dic;
        }
    }
}
