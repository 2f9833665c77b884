// Stand-in for the Synty Sidekick Characters asset API: DatabaseManager, the parts database connection; only the members the client calls.
namespace Synty.SidekickCharacters.Database
{
    public class DatabaseManager
    {
        // The parts database is the asset's data and isn't shipped; the connection holds nothing.
        bool open = true;

        public void CloseConnection() { open = false; }
    }
}
