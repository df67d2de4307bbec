namespace kabala.sdk.upload {
    /// <summary>
    /// Raised by ProgressStream after each read that moved bytes.
    /// </summary>
    public delegate void ProgressStreamReportDelegate(object sender, ProgressStreamReportEventArgs args);
}
