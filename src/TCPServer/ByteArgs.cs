using System;

namespace TCPServer
{
    public delegate void BytesDownloadedEventHandler(ByteArgs e);

    /// <summary>
    /// Progress payload raised by webdata.bytesDownloaded; both values are set by the sender before
    /// each raise.
    /// </summary>
    public class ByteArgs : EventArgs
    {
        int _downloaded;
        int _total;

        /// <summary>
        /// During a download this holds the bytes read so far; on the final event it equals total.
        /// </summary>
        public int downloaded
        {
            get { return _downloaded; }
            set { _downloaded = value; }
        }

        public int total
        {
            get { return _total; }
            set { _total = value; }
        }
    }
}
