/*
 * Stores string values in a JSON file as tables of keys; each read parses the whole file afresh
 * and each update rewrites it, so nothing is cached between calls. The profile email takes two
 * lookups: the name under Features/CurrentProfile, then that name's entry under Profiles.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace LemonClient_CLI
{
    class DatabaseManager
    {
        private string FILENAME;

        public DatabaseManager(string Path)
        {
            FILENAME = Path;
        }

        private JsonNode Load()
        {
            return JsonNode.Parse(File.ReadAllText(FILENAME)) ?? new JsonObject();
        }

        public string GetStringValue(string Table, string Key)
        {
            // A missing table or key gives an empty string rather than null.
            return Load()[Table]?[Key]?.ToString() ?? "";
        }

        public void UpdateValue(string Table, string Key, string Value)
        {
            JsonNode Database = Load();
            Database[Table] ??= new JsonObject();
            Database[Table][Key] = Value;
            File.WriteAllText(FILENAME, Database.ToJsonString());
        }

        public string GetCurrentProfile()
        {
            return GetStringValue("Features", "CurrentProfile");
        }

        public string GetProfileEmail()
        {
            return GetStringValue("Profiles", GetCurrentProfile());
        }
    }
}
