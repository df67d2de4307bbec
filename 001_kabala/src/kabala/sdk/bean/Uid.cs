/*
 * Plain data holders for a user with an id, a name and a login id, plus optional phone and email
 * in Props.
 */
using System; 
namespace kabala.sdk.bean
{
    public class Uid
    {
        public String uid { get; set; }
        public String name { get; set; }
        public String loginid { get; set; }
        public Props props { get; set; }
    }
    public class Props
    {
        public String phone { get; set; }
        public String email { get; set; }
    }
}
