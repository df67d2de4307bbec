using System;

namespace kabala.sdk.bean {
    /// <summary>
    /// The "extend" part of a Spacenode: the names shown for the node (e.g. a person's node).
    /// </summary>
    public class Extend {
        public String name { get; set; }
        public String nickname { get; set; }
    }
}
