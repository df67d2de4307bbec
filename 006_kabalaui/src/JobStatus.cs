namespace kabala.ui
{
    /// <summary>
    /// State of a job. The callers name the same states in three ways (006 and kwinhelper's
    /// KabalaUI, kwinhelper's anonymous download, bratevio's offline cache); each extra name is an
    /// alias of the same value.
    /// </summary>
    public enum JobStatus
    {
        RUN = 0,
        running = RUN,
        RUNNING = RUN,
        PAUSE = 1,
        pause = PAUSE,
        PAUSED = PAUSE,
        CANCEL = 2,
        cancel = CANCEL,
        CANCELLED = CANCEL,
        /// <summary>The worker loop stopped after a cancel.</summary>
        EXIT = 3,
        exit = EXIT,
        OVER = 4,
        over = OVER,
        FINISHED = OVER,
        /// <summary>The user gave up on the remaining errors (ProcessConflictForm).</summary>
        BREAK = 5,
        Stopped = BREAK
    }
}
