// Stand-in for the maker's Restme Redis client, written from its callers: JSON (Newtonsoft) values under
// string keys in a real Redis server, through StackExchange.Redis. A collection keeps its TotalRecordsCount.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;

namespace TorroZo.Restme.Redis;

public class RestmeRedisClient(string configuration)
{
    private readonly Lazy<ConnectionMultiplexer> _connection = new(() => ConnectionMultiplexer.Connect(configuration));

    public IDatabase Database => _connection.Value.GetDatabase();

    public async Task<T> GetAsync<T>(string key)
    {
        var value = await Database.StringGetAsync(key);
        return value.IsNullOrEmpty ? default : Deserialize<T>(value);
    }

    public async Task<T> PostAsync<T>(string key, T value)
    {
        await Database.StringSetAsync(key, Serialize(value));
        return value;
    }

    public async Task<T> DeleteAsync<T>(string key) =>
        (T)Convert.ChangeType(await Database.KeyDeleteAsync(key), typeof(T));

    private static string Serialize(object value) =>
        value is System.Collections.IList list && value.GetType().GetProperty("TotalRecordsCount") is { } total
            ? JsonConvert.SerializeObject(new { TotalRecordsCount = total.GetValue(value), Items = list })
            : JsonConvert.SerializeObject(value);

    private static T Deserialize<T>(string json)
    {
        var token = JToken.Parse(json);
        if (token is not JObject envelope || !envelope.ContainsKey("Items")) return token.ToObject<T>();
        var result = envelope["Items"]!.ToObject<T>();
        typeof(T).GetProperty("TotalRecordsCount")?.SetValue(result, envelope["TotalRecordsCount"]!.ToObject<long>());
        return result;
    }
}
