/*
 * Converts between JSON text and dictionaries, string arrays, arrays of string arrays and typed
 * objects, using Newtonsoft.Json. Most parsing methods return null for null or empty input, while
 * a non-empty string that is not valid JSON makes the parser throw. The nested-array methods build
 * on the single-array ones: Arrays2Json stores each inner array as a JSON string, and Json2Arrays
 * parses each element back through Json2Array, so the two round-trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.zalsalio.kabala.commons
{
    //
    // 摘要:
    //     JOSN 工具类
    public class KJsonTools
    {

        /// <summary>
        /// Serializes the dictionary as one JSON object whose property names are the keys.
        /// </summary>
        public static String Map2Json(Dictionary<String, Object> map)
        {
            return JsonConvert.SerializeObject(map);
        }

        //
        // 摘要:
        //     Json转换为map
        //
        // 参数:
        //   json:
        //     Json字符串
        public static Dictionary<String, Object> Json2Map(String json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            // Values keep their Newtonsoft token form, so a nested object stays a JObject and a
            // number stays a JValue; callers must convert them.
            Dictionary<String, Object> dic = new Dictionary<String, Object>();
            // JObject.Parse throws if the top-level JSON is not an object, for example an array.
            var o = JObject.Parse(json);
            var propDict = o.Properties().GetEnumerator();
            while (propDict.MoveNext())
            {
                JProperty ele = propDict.Current;
                dic.Add(ele.Name, ele.Value);
            }
            return dic;
        }

        //
        // 摘要:
        //     Json转换为map字符串
        //
        // 参数:
        //   json:
        //     Json字符串
        public static Dictionary<string, string> Json2Map2(String json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            Dictionary<String, String> dic = new Dictionary<String, String>();
            var o = JObject.Parse(json);
            var propDict = o.Properties().GetEnumerator();
            while (propDict.MoveNext())
            {
                JProperty ele = propDict.Current;
                // ToString on each value gives a string's own characters without quotes, and gives
                // nested objects or arrays as formatted JSON text.
                dic.Add(ele.Name, ele.Value.ToString());
            }
            return dic;
        }

        //
        // 摘要:
        //     Json转换为对象
        //
        // 参数:
        //   json:
        //     Json字符串
        public static object parseJSON2String(string json)
        {
            // Without a target type the result is a Newtonsoft token, such as a JObject for an
            // object, rather than a string.
            return JsonConvert.DeserializeObject<object>(json);
        }



        //
        // 摘要:
        //     JSON 字符串转换成字符串数组
        //
        // 参数:
        //   json:
        //     JSON字符串
        public static string[] Json2Array(String json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            // Parses the text as a JSON array and collects its element values. For example,
            // ["a","b"] gives {"a","b"}.
            IJEnumerable<JToken> tokens = JArray.Parse(json).Children().Values();
            ArrayList array = new ArrayList();
            foreach (JToken token in tokens)
            {
                array.Add(token.ToString());
            }
            // ToArray with typeof(string) gives a real string[], so the cast succeeds.
            return (string[])array.ToArray(typeof(string));
        }

        //
        // 摘要:
        //     字符串数组转换成Json
        //
        // 参数:
        //   arrays:
        //     字符串数组
        public static string Array2Json(string[] arrays)
        {
            // Null or empty input gives an empty string rather than "[]", so Json2Array on the
            // result returns null.
            if (arrays == null || arrays.Length == 0)
            {
                return "";
            }
            var jArray = new JArray(arrays);
            return jArray.ToString();
        }

        //
        // 摘要:
        //     字符串数组的数组转换成Json
        //
        // 参数:
        //   arrays:
        //     字符串数组的数组
        public static string Arrays2Json(string[][] arrays)
        {
            if (arrays == null || arrays.Length == 0)
            {
                return "";
            }
            JArray array = new JArray();
            foreach (string[] ele in arrays)
            {
                // Each inner array is added as one JSON string holding its own JSON, so {{"a"}}
                // becomes an array with one string element. An inner array that is empty becomes
                // "".
                array.Add(Array2Json(ele));
            }
            return array.ToString();
        }

        //
        // 摘要:
        //     Json 转换成字符串二维数组
        //
        // 参数:
        //   json:
        //     Json字符串
        public static string[][] Json2Arrays(String json)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            JArray jArray = JArray.Parse(json);
            string[][] resultArrays = new string[jArray.Count][];
            int k = 0;
            foreach (JToken token in jArray)
            {
                // For a string element, ToString gives the inner JSON text itself, which
                // Json2Array then parses. An element that is an empty string gives a null row.
                resultArrays[k] = Json2Array(token.ToString());
                k++;
            }
            return resultArrays;
        }

        /// <summary>
        /// The type argument must match T, because ToArray(type) builds an array of that type and
        /// the result is cast to T[]. Each value is converted with Convert.ChangeType.
        /// </summary>
        public static T[] Json2ArrayObj<T>(String json, Type type)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            IJEnumerable<JToken> tokens = JArray.Parse(json).Children().Values();
            ArrayList array = new ArrayList();
            foreach (JToken token in tokens)
            {
                array.Add(Convert.ChangeType(token, type));
            }
            return (T[])array.ToArray(type);
        }

        public static T[][] Json2ArrayObjs<T>(String json, Type type)
        {
            if (json == null || json.Length == 0)
            {
                return null;
            }
            JArray jArray = JArray.Parse(json);
            // One row is made for each outer element, and each row is converted the same way as in
            // Json2ArrayObj.
            T[][] resultArrays = new T[jArray.Count][];
            int k = 0;
            foreach (JToken token in jArray)
            {
                resultArrays[k] = Json2ArrayObj<T>(token.ToString(), type);
                k++;
            }
            return resultArrays;
        }

        //
        // 摘要:
        //     对象转换成Json
        //
        // 参数:
        //   obj:
        //     对象
        public static string ObjectToJson(object obj)
        {
            try
            {
                return JsonConvert.SerializeObject(obj);
            }
            catch (Exception e)
            {
                KLogs.error(e, new object[] {
                    obj
                });
                // On a serialization error the object is logged and an empty string is returned,
                // so callers get no exception.
                return "";
            }
        }

        //
        // 摘要:
        //     Json转换成对象
        //
        // 参数:
        //   jsonString:
        //     Json字符串
        public static T JsonToObject<T>(string jsonString)
        {
            // Null or empty text gives default(T), which is null for reference types and zero for
            // numbers, without parsing.
            if (jsonString == null || jsonString.Length <= 0)
            {
                return default(T);
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(jsonString);
            }
            catch (Exception ex)
            {
                // The failing JSON text is logged with the error before the error is rethrown.
                KLogs.error(ex, new object[]{
                    jsonString
                });
                throw ex;
            }
        }

        public static T MapToObject<T>(Dictionary<string, object> dic, Type type)
        {
            // Converts by round-tripping through JSON text, so keys must match the target type's
            // JSON property names.
            string jsonString = JsonConvert.SerializeObject(dic);
            return (T)JsonConvert.DeserializeObject(jsonString, type);
        }

        public static string getValue(Dictionary<string, object> dic, string key)
        {
            // A null dictionary, a missing key and a null value all give an empty string rather
            // than an error.
            if (dic == null || !dic.ContainsKey(key))
            {
                return "";
            }
            object value = dic[key];
            if (value == null)
            {
                return "";
            }
            return value.ToString();
        }
    }
}
