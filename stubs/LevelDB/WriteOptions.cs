// Stands in for the LevelDB .NET binding: options for a write.
namespace LevelDB
{
    public class WriteOptions
    {
        /// <summary>Flush each write through to the disk before returning.</summary>
        public bool Sync { get; set; }
    }
}
