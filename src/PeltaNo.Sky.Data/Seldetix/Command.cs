/*
 * Holds a named command and its parameter map, and serializes both to JSON as an object with
 * "command" and "params" keys.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    using System.Collections.Generic;

    using Newtonsoft.Json;

    internal class Command
    {
        public Command(string name)
        {
            this.Name = name;
            this.Parameters = new Dictionary<string, object>();
        }

        [JsonProperty(PropertyName = "command")]
        public string Name { get; private set; }

        [JsonProperty(PropertyName = "params")]
        public Dictionary<string, object> Parameters { get; private set; }

        public void AddParameter(string name, object value)
        {
            // Dictionary.Add throws on a duplicate key, so each parameter name can be added only
            // once per command.
            this.Parameters.Add(name, value);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
