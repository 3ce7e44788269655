// Stand-in for the RocketWelder SDK, which can't be had here: config properties, their schema and their JSON form.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RocketWelder.SDK.Automation;

/// <summary>A config line's value.</summary>
public interface IConfigValue
{
    object? Value { get; }
}

/// <summary>A typed config property, known by the name of its line.</summary>
public interface IConfigProperty<TSelf> where TSelf : IConfigProperty<TSelf>
{
    static abstract string Name { get; }
}

/// <summary>Base of a typed config property record.</summary>
public abstract record ConfigProperty<T, TSelf>(T Value) : IConfigValue
{
    object? IConfigValue.Value => Value;
}

/// <summary>One editable line as the settings panel shows it.</summary>
public sealed record ConfigPropertySchema(
    string Name, string DisplayName, string ValueType, bool Required, string? DefaultValue, string Group);

/// <summary>A device's config lines.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public sealed class ConfigSet : List<(string Name, IConfigValue Value)>;

/// <summary>
/// Reads and writes a config property record as its bare value, and reads a <see cref="ConfigSet"/> from a
/// JSON object of lines: a line under a registered prefix goes through its handler, any other becomes the
/// property record whose <c>Name</c> it carries.
/// </summary>
public sealed class ConfigPropertyJsonConverter : JsonConverterFactory
{
    private static readonly ConcurrentDictionary<string, Func<string, string, (string, IConfigValue)>> Handlers = new();

    /// <summary>Binds each line whose name starts with <paramref name="prefix"/> from its name and raw text.</summary>
    public static void RegisterPrefixHandler(string prefix, Func<string, string, (string, IConfigValue)> handler) =>
        Handlers[prefix] = handler;

    public override bool CanConvert(Type type) =>
        type == typeof(ConfigSet) || typeof(IConfigValue).IsAssignableFrom(type);

    public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(
            type == typeof(ConfigSet) ? typeof(SetConverter) : typeof(PropertyConverter<>).MakeGenericType(type))!;

    private sealed class PropertyConverter<TProperty> : JsonConverter<TProperty> where TProperty : IConfigValue
    {
        private static readonly ConstructorInfo Constructor = typeof(TProperty).GetConstructors().Single();

        public override TProperty Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            (TProperty)Constructor.Invoke(
                [JsonSerializer.Deserialize(ref reader, Constructor.GetParameters()[0].ParameterType, options)]);

        public override void Write(Utf8JsonWriter writer, TProperty value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value.Value, options);
    }

    private sealed class SetConverter : JsonConverter<ConfigSet>
    {
        public override ConfigSet Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var set = new ConfigSet();
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var name = reader.GetString()!;
                reader.Read();
                var handler = Handlers.FirstOrDefault(h => name.StartsWith(h.Key, StringComparison.OrdinalIgnoreCase)).Value;
                if (handler != null)
                {
                    var raw = JsonElement.ParseValue(ref reader);
                    set.Add(handler(name, raw.ValueKind == JsonValueKind.String ? raw.GetString()! : raw.GetRawText()));
                }
                else
                {
                    set.Add((name, (IConfigValue)JsonSerializer.Deserialize(ref reader, PropertyType(name), options)!));
                }
            }
            return set;
        }

        public override void Write(Utf8JsonWriter writer, ConfigSet value, JsonSerializerOptions options) =>
            throw new NotSupportedException("A config set is only read.");

        /// <summary>The loaded <see cref="IConfigProperty{TSelf}"/> type whose name is <paramref name="name"/>.</summary>
        private static Type PropertyType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(IConfigValue).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t =>
                    t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConfigProperty<>))
                    && name.Equals(
                        t.GetProperty("Name", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string,
                        StringComparison.OrdinalIgnoreCase))
            ?? throw new JsonException($"'{name}' is not a known config property.");
    }
}
