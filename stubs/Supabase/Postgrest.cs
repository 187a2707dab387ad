// Stand-in for Supabase's C# client (not served by the package registry here): table rows (Postgrest).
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
