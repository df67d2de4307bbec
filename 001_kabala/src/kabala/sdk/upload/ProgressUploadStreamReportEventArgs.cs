using System;

namespace kabala.sdk.upload {
    /// <summary>
    /// Arguments of ProgressUploadStreamReportDelegate (Delegates.cs), which nothing raises.
    /// </summary>
    public class ProgressUploadStreamReportEventArgs : EventArgs {
    }
}
