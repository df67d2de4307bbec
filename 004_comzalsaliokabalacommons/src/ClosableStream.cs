/*
 * Wraps an HTTP response body so that one Close or Dispose by the caller releases the body, the
 * response and the request together. The constructor takes the body once. A null response or a
 * failing GetResponseStream leaves it null, and then CanRead is false and Read throws. Only
 * forward reading is supported.
 */
using System;
using System.IO;
using System.Net;

namespace commons
{
    /// <summary>
    /// The read-only body of a download; closing it closes the response and aborts the request,
    /// which frees the connection. Built from a failed download (no response) it reads nothing.
    /// </summary>
    public class ClosableStream : Stream
    {
        private readonly HttpWebResponse response;
        private readonly HttpWebRequest request;
        private readonly Stream body;

        public ClosableStream(HttpWebResponse response, HttpWebRequest request)
        {
            this.response = response;
            this.request = request;
            try
            {
                // With a null response the ?. operator gives null without calling anything.
                body = response?.GetResponseStream();
            }
            catch (Exception)
            {
                body = null;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (body == null) throw new IOException("no response to read");
            return body.Read(buffer, offset, count);
        }

        public override bool CanRead => body != null;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each release is guarded on its own, so a failure closing the body still closes
                // the response and aborts the request, in that order.
                try { body?.Close(); } catch (Exception) { }
                try { response?.Close(); } catch (Exception) { }
                try { request?.Abort(); } catch (Exception) { }
            }
            base.Dispose(disposing);
        }
    }
}
