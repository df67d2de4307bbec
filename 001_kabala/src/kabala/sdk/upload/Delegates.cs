/*
 * Signature for upload stream progress callbacks, taking the sender and the report arguments.
 */
namespace kabala.sdk.upload {
	public delegate void ProgressUploadStreamReportDelegate(object sender, ProgressUploadStreamReportEventArgs args);
}
