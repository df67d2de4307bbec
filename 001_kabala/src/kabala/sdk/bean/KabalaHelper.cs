/*
 * Holds three public string fields and formats them as name:value pairs, each ending in a
 * semicolon, in ToString.
 */
using System;

namespace kabala.sdk.bean {
    public class KabalaHelper {
        public String ctrlsrv;
        public String tokensrv;
        public String callback;

        public override string ToString() {
            return "ctrlsrv:" + this.ctrlsrv + ";tokensrv:" + this.tokensrv + ";callback:" + this.callback + ";";
        }

    }
}
