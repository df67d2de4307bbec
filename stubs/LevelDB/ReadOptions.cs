// Stands in for the LevelDB .NET binding: options for a read.
namespace LevelDB
{
    public class ReadOptions
    {
        /// <summary>Kept for the callers; this store holds every entry in memory anyway.</summary>
        public bool FillCache { get; set; } = true;
    }
}
