/*
 * Gives an uploader a forward-only view of one part of a file, with a byte count after each read.
 * The constructor positions the inner stream once. Read caps each request at what is left of the
 * window and raises BytesRead only for reads that moved bytes. Disposing closes the inner stream,
 * and Seek, Write and setting Position all throw.
 */
using System;
using System.IO;

namespace kabala.sdk.upload {
    /// <summary>
    /// Read-only window of length bytes over an inner stream, starting at offset (a seekable
    /// inner stream is moved there; a network stream is passed 0). Each read raises BytesRead
    /// with the count it moved; reading stops at the end of the window.
    /// </summary>
    public class ProgressStream : Stream {
        private Stream inner;
        private long length;
        private long position = 0;

        public event ProgressStreamReportDelegate BytesRead;

        public ProgressStream(Stream inner, long offset, long length) {
            this.inner = inner;
            this.length = length;
            // With offset 0 the inner stream is not moved, so the window starts wherever the inner
            // stream already stands.
            if (offset > 0) {
                inner.Seek(offset, SeekOrigin.Begin);
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            // Example: length 100, position 95 and count 4096 give rest 5, so at most 5 bytes are
            // asked of the inner stream.
            long rest = length - position;
            if (rest <= 0) {
                return 0;
            }
            if (count > rest) {
                count = (int)rest;
            }
            int n = inner.Read(buffer, offset, count);
            // If the inner stream ends early, 0 is returned and position stays below length.
            if (n > 0) {
                position += n;
                if (BytesRead != null) {
                    BytesRead(this, new ProgressStreamReportEventArgs(n));
                }
            }
            return n;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// The window size, not what is left of it.
        /// </summary>
        public override long Length { get { return length; } }
        public override long Position {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush() {
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing) {
            // inner is cleared so a second dispose does not close it again.
            if (disposing && inner != null) {
                inner.Close();
                inner = null;
            }
            base.Dispose(disposing);
        }
    }
}
