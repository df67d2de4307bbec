// Stands in for the LevelDB .NET binding: options for opening a database.
namespace LevelDB
{
    public class Options
    {
        /// <summary>Create the database when its folder holds none; otherwise opening it throws.</summary>
        public bool CreateIfMissing { get; set; }
    }
}
