/*
 * Carries a numeric code, an error tip and a data string, and ToString joins them as
 * "code:…;errtip:…;data:…"; a null argument leaves its property null.
 */
using System;
namespace kabala.sdk
{
	public class KabalaException : Exception
	{

		public int code { get; private set; }
		
		public String errtip { get; private set; }
		
		public String data { get; private set; }

        public override String ToString()
        {
            return "code:" + code + ";errtip:" + errtip + ";data:" + data;
        }
		
		public KabalaException(int code, String errtip, String data)
		{
			this.code = code;
			if (errtip != null) this.errtip = errtip;
			if (data != null) this.data = data;
		}
	}

}
