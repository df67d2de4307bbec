using System;

namespace kabala.sdk.upload {
    public class ProgressStreamReportEventArgs : EventArgs {
        /// <summary>
        /// Bytes moved by this one read.
        /// </summary>
        public int BytesMoved { get; private set; }

        public ProgressStreamReportEventArgs(int bytesMoved) {
            this.BytesMoved = bytesMoved;
        }
    }
}
