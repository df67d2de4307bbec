namespace commons
{
    /// <summary>A handler of the events published under its tag.</summary>
    public interface KEventInterface
    {
        string callback(string data);

        string eventtag();
    }
}
