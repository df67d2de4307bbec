using System;
using System.Collections.Generic;

namespace kabala.sdk
{
	/// <summary>
	/// entity of http-user-session
	/// </summary>
	public class Session{

        /// <summary>
        /// Extra session fields that have no typed property of their own.
        /// </summary>
        public Dictionary<String, Object> ext { get; set; }

		/// <summary>
		/// user id
		/// </summary>
        public String userid { get; set; }

		/// <summary>
		/// user name
		/// </summary>
        public String username { get; set; }

		/// <summary>
		/// user tenant id
		/// </summary>
        public String tenantid { get; set; }

		/// <summary>
		/// user timezone
		/// </summary>
        public String timezone { get; set; }

		/// <summary>
		/// accesskey for transfer request validation
		/// </summary>
        public SessionAccesskey accesskey { get; set; }

		/// <summary>
		/// space list
		/// </summary>
        public List<SessionSpace> spaces { get; set; }

        /// <summary>
        /// user api url
        /// </summary>
        public String baseapi { get; set; }

        /// <summary>
        /// accesskey and spaces are joined by their own ToString, so the key secret does not appear
        /// unless SessionAccesskey overrides it.
        /// </summary>
        public override String ToString()
        {
            string _s = "accesskey:" + accesskey + ";tenantid:" + tenantid + ";userid:" + userid + ";username:" + username + ";spaces:" + spaces;
            return _s;
        }
	}

	/// <summary>
	/// accesskey entity
	/// </summary>
    public class SessionAccesskey
    {

        /// <summary>
        /// key
        /// </summary>
        public String accesskeyid { get; set; }

        /// <summary>
        /// value
        /// </summary>
        public String accesskeysecret { get; set; }

        /// <summary>
        /// user domain name for remote-request invocation
        /// </summary>
        public String accessdomain { get; set; }

        /// <summary>
        /// local create timestamp
        /// </summary>
        public long accesskeytime { get; set; }

        /// <summary>
        /// remote expired timestamp
        /// </summary>
        public long expiredtime { get; set; }

        /// <summary>
        /// local timestamp now
        /// </summary>
        public long localtime { get; set; }
    }

	/// <summary>
	/// space entity
	/// </summary>
    public class SessionSpace
    {
        /// <summary>
        /// space id
        /// </summary>
        public String spaceid { get; set; }

        /// <summary>
        /// space name
        /// </summary>
        public String spacename { get; set; }

        /// <summary>
        /// space api url
        /// </summary>
        public String spaceapi { get; set; }

        /// <summary>
        /// space files root
        /// </summary>
        public String spaceroot { get; set; }

        /// <summary>
        /// space type (public,private)
        /// </summary>
        public String spacetype { get; set; }

        /// <summary>
        /// space flags
        /// </summary>
        public String spaceflags { get; set; }

        /// <summary>
        /// Dictionary.ToString gives only the type name, so the field values are not printed.
        /// </summary>
        public override String ToString()
        {
            Dictionary<String, Object> map = new Dictionary<String, Object>(){
                {"spaceid", spaceid},{"spacename", spacename},
				{"spaceapi", spaceapi},{"spaceroot", spaceroot},
				{"spacetype", spacetype},{"spaceflags", spaceflags}
            };
            return map.ToString();
        }
    }

}
