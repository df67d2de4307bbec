using kabala.sdk;

namespace kabalaoutlook
{
    /// <summary>
    /// The drive's space roots as display paths (the space's name first), from the session:
    /// DRIVER_USER_PATH the team's space, where the people and groups are listed; DRIVER_LOCAL_PATH
    /// the user's own space. "" when the session has no such space.
    /// </summary>
    class KDriverSpaceManager
    {
        public static string DRIVER_USER_PATH
        {
            get { return spacename("tenantdoc"); }
        }

        public static string DRIVER_LOCAL_PATH
        {
            get { return spacename("userdoc"); }
        }

        private static string spacename(string spacetype)
        {
            SessionSpace space = KabalaSession.parseSpaceOfSpaceType(spacetype);
            return space == null ? "" : space.spacename;
        }
    }
}
