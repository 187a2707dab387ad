// Stand-in for Supabase's C# client (not served by the package registry here): table rows (Postgrest).
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Exceptions;

namespace Supabase.Postgrest
{
    /// <summary>
    /// Reads rows of the table the model's Table attribute names, under the signed-in user's token; the
    /// columns reach the model's properties through their Column and PrimaryKey attributes.
    /// </summary>
    public sealed class Table<TModel> where TModel : Models.BaseModel, new()
    {
        private readonly Client _client;
        private string _select = "*";
        private string _filters = string.Empty;

        internal Table(Client client) => _client = client;

        public Table<TModel> Select(string columns)
        {
            _select = columns;
            return this;
        }

        /// <summary>Only rows whose column equals the value.</summary>
        public Table<TModel> Eq(string column, string value)
        {
            _filters += "&" + column + "=eq." + Uri.EscapeDataString(value);
            return this;
        }

        /// <summary>The first row that matches, or null when none does.</summary>
        public async Task<TModel?> Single()
        {
            var table = typeof(TModel).GetCustomAttribute<TableAttribute>()!.Name;
            using var request = _client.Request(HttpMethod.Get, "/rest/v1/" + table + "?select=" + Uri.EscapeDataString(_select) + _filters);
            using var response = await Client.Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new PostgrestException($"{(int)response.StatusCode} on {table}: {text}");
            return JsonNode.Parse(text) is JsonArray { Count: > 0 } rows ? Map(rows[0]!) : null;
        }

        private static TModel Map(JsonNode row)
        {
            var model = new TModel();
            foreach (var property in typeof(TModel).GetProperties())
            {
                var column = property.GetCustomAttribute<ColumnAttribute>()?.Name ?? property.GetCustomAttribute<PrimaryKeyAttribute>()?.Name;
                if (column is not null && row[column] is { } value) property.SetValue(model, value.Deserialize(property.PropertyType));
            }
            return model;
        }
    }
}

namespace Supabase.Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ColumnAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute(string name, bool shouldInsert = false) : Attribute
    {
        public string Name { get; } = name;
        public bool ShouldInsert { get; } = shouldInsert;
    }
}

namespace Supabase.Postgrest.Models
{
    public abstract class BaseModel
    {
    }
}

namespace Supabase.Postgrest.Exceptions
{
    public sealed class PostgrestException(string message) : Exception(message);
}
