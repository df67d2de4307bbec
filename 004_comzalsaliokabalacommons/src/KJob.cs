namespace commons
{
    /// <summary>A unit of work run by a KThreadPool worker.</summary>
    public interface KJob
    {
        void execute();
    }
}
