/*
 * Converts dictionaries to and from JSON and unpacks response envelopes holding "code", "data" and
 * "errtip" or "message". Json2Map keeps each top-level value as a Json.NET token. toDataString and
 * toData treat a code of 0 as success and throw for any other or missing code. On success they
 * return the data field as text or as a deserialized T.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace kabala.sdk
{
	public static class ResponseJSON
	{
		public static String Map2Json(Dictionary<String, Object> map)
		{
            return JsonConvert.SerializeObject(map);
		}
		
		public static Dictionary<String, Object> Json2Map(String json)
		{
			// A null or empty input gives null rather than an empty map; JObject.Parse throws for
			// text whose top level is not an object.
			if (json == null || json.Length == 0)
			{
				return null;
			}
            Dictionary<String, Object> map = new Dictionary<String, Object>();
			var @enum = JObject.Parse(json).Properties().GetEnumerator();
			while(@enum.MoveNext()){
                JProperty jp = @enum.Current;
                map.Add(jp.Name, jp.Value);
            }
			return map;
		}
		
		public static String toDataString(String json)
		{
            Dictionary<String, Object> map = ResponseJSON.Json2Map(json);
            // 响应结果的数据集
            String data = "";
            // The value is a JToken, so ToString gives a JSON string value without quotes and an
            // object or array as formatted JSON text.
            if (map.ContainsKey("data"))
            {
                data = map["data"].ToString();
            }
            // 响应结果的错误码
            int code = -1;
            // A missing code stays -1 and so counts as failure; a code that is not an integer
            // makes Int32.Parse throw.
            if (map.ContainsKey("code"))
            {
                code = Int32.Parse(map["code"].ToString());
            }
	
			if (code != 0) // !成功?
			{
                String errtip = "";
				if (map.ContainsKey("errtip"))
				{
					errtip = map["errtip"].ToString();
				}else if (map.ContainsKey("message"))
				{
					errtip = map["message"].ToString();
				}
				if (errtip == null || errtip.Length <= 0)
				{
					errtip = "Http failed";
				}
				// For {"code":3,"message":"busy"} the message is "busy[ErrCode=3]"; errtip takes
				// precedence over message, and an empty tip becomes "Http failed".
				throw new Exception(errtip + "[ErrCode=" + code + "]");
			}

            if (map != null) { map.Clear();  map = null; }

            return data;
		}

		public static T toData<T>(String json)
		{
            Dictionary<String, Object> map = ResponseJSON.Json2Map(json);
            // 响应结果的数据集
            String data = "";
            if (map.ContainsKey("data"))
            {
                data = map["data"].ToString();
            }
            // 响应结果的错误码
            int code = -1;
            if (map.ContainsKey("code"))
            {
                code = Int32.Parse(map["code"].ToString());
            }

			// Here the message is built from data, falling back to errtip. For example,
			// {"code":3,"errtip":"busy"} gives "[Code=3]busy", with no "Http failed" default.
			if (code != 0) // !成功?
			{
				String errtip = "";
				if (map.ContainsKey("errtip"))
				{
					errtip = map["errtip"].ToString();
				}else if (map.ContainsKey("message"))
				{
					errtip = map["message"].ToString();
				}
				String data1 = data;
				if (data1 == null || data1.Length == 0)
				{
					data1 = errtip;
				}
				throw new Exception("[Code=" + code + "]" + data1);
			}
			if (data == null)
			{
                return default(T);
			}
			else
			{
                try{
			        T obj = JsonConvert.DeserializeObject<T>(data);
			        return obj;
                }catch(Exception){
                    return default(T);
                }
                finally
                {
                    if (map != null) { map.Clear(); map = null; }
                    data = null;
                }
            }
		}
	}
}
