namespace bratevio.transfer
{
    /// <summary>
    /// A job's progress as FileJob keeps it (cache "kfilejob.progress") for the transfer list:
    /// sizes in bytes, percent 0-100, speed as text, time when queued (Unix ms).
    /// </summary>
    public class Progress
    {
        public const int STATUS_WAIT = 0;
        public const int STATUS_TRANSFER = 1;

        public string local;
        public string space;
        public string speed;
        public long readsize;
        public long totalsize;
        public long time;
        public int percent;
        public int status;
    }
}
