// The code's System.Data.SQLite names point at Mono's Mono.Data.Sqlite, which runs on Linux
// (System.Data.SQLite has no Linux build). The SQL stays as written.
global using SQLiteConnection = Mono.Data.Sqlite.SqliteConnection;
global using SQLiteCommand = Mono.Data.Sqlite.SqliteCommand;
global using SQLiteDataReader = Mono.Data.Sqlite.SqliteDataReader;
global using SQLiteParameter = Mono.Data.Sqlite.SqliteParameter;

// Keeps the existing `using System.Data.SQLite;` valid.
namespace System.Data.SQLite
{
}
