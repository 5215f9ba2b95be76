using System.Linq.Expressions;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Restme;

public class DataPopulationRepository<T>(T dbCentre, IAppConfig appConfig) : DataRepository<T>(dbCentre, appConfig)
    where T : DbCentre
{
    public async Task<Dictionary<string, object>?> FetchDenormalizedRecordAsync(string collectionName, string fieldName, object keyValue)
    {
        // Every failure is logged and returned as null, so callers cannot tell a missing record
        // from a failed lookup.
        try
        {
            var dbCollection = DbCentre.GetMongoDbCollection(collectionName);
            // Single-field equality filter: only documents whose fieldName equals keyValue match.
            var filterDoc = new Dictionary<string, object> { { fieldName, keyValue } };
            return await dbCollection.FindOneAsync(filterDoc);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching denormalized record from collection {CollectionName} with key {KeyValue} using field {FieldName}", collectionName, keyValue, fieldName);
            return null;
        }
    }

    public async Task<TEntity?> GetEntityByIdAsync<TEntity>(string entityId) where TEntity : BaseEntity
    {
        try
        {
            // Get collection name from the entity's attributes
            var collectionName = GetCollectionName<TEntity>();
            var mongoCollection = DbCentre.GetMongoDbCollection<TEntity>(collectionName);

            // Convert string ID to the actual Id type of the entity
            var convertedId = ConvertIdToPropertyType<TEntity>(entityId);

            // A malformed id, such as a non-Guid string when Id is a Guid, throws here and ends up
            // as null, the same result as not found.
            return await mongoCollection.FindOneAsync(e => e.Id.Equals(convertedId));
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error fetching entity {EntityType} with ID {EntityId}", typeof(TEntity).Name, entityId);
            return null;
        }
    }

    public async Task<bool> UpdateEntityAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<TEntity>();
            var mongoCollection = DbCentre.GetMongoDbCollection<TEntity>(collectionName);

            // Exceptions are logged and reported as false.
            return await mongoCollection.ReplaceOneAsync(e => e.Id == entity.Id, entity);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error updating entity {EntityType} with ID {EntityId}", typeof(TEntity).Name, entity.Id);
            return false;
        }
    }

    public async Task<List<TEntity>> GetEntitiesByIdsAsync<TEntity>(IEnumerable<string> entityIds) where TEntity : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<TEntity>();
            var mongoCollection = DbCentre.GetMongoDbCollection<TEntity>(collectionName);

            // Convert string IDs to the actual Id type of the entity
            var convertedIds = ConvertIdsToPropertyType<TEntity>(entityIds);

            // The ids are converted lazily on enumeration inside this try, so one unconvertible id
            // fails the whole batch and yields an empty list.
            return await mongoCollection.FindAsync(e => convertedIds.Contains(e.Id));
        }
        catch (Exception ex)
        {
            // This enumerates entityIds a second time.
            AppConfig.LogError(ex, "Error fetching entities {EntityType} with IDs {EntityIds}", typeof(TEntity).Name, string.Join(", ", entityIds));
            return [];
        }
    }

    public async Task<List<Dictionary<string, object>>> ExecuteQueryAsync(string collectionName, Dictionary<string, object> queryDocument, string? sortJson = null, int limit = -1)
    {
        try
        {
            var collection = DbCentre.GetMongoDbCollection(collectionName);

            // Stage order is $match, $sort, $limit, so the cap applies after sorting and gives the
            // first N sorted matches. A limit of zero or any negative value means no cap.
            var pipeline = new List<Dictionary<string, object>>
            {
                new() { { "$match", queryDocument } }
            };

            // Optional sort step — only added when sortJson provides a non-empty document.
            if (!string.IsNullOrWhiteSpace(sortJson))
            {
                // Malformed sortJson throws and the whole query returns empty; the JSON literal
                // null adds no sort stage.
                var sortDoc = JsonSerializer.Deserialize<Dictionary<string, object>>(sortJson);
                if (sortDoc != null)
                    pipeline.Add(new Dictionary<string, object> { { "$sort", sortDoc } });
            }

            // Only add limit stage when it's a positive cap.
            if (limit > 0)
                pipeline.Add(new Dictionary<string, object> { { "$limit", limit } });

            var result = await collection.AggregateAsync(pipeline);
            AppConfig.LogInformation("DataPopulationRepository - Executed query on collection {CollectionName}: {Query}, Sort: {Sort}, Limit: {Limit}, Results: {Count}", collectionName, JsonSerializer.Serialize(queryDocument), sortJson ?? "none", limit, result.Count);
            return result;
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error executing query on collection {CollectionName}: {Query}", collectionName, JsonSerializer.Serialize(queryDocument));
            return [];
        }
    }

    /// <summary>
    /// Executes a MongoDB query document (as a JSON string) on a specified collection.
    /// The JSON is parsed into a Dictionary and passed to the $match stage of the aggregation pipeline.
    /// </summary>
    /// <param name="collectionName">The name of the MongoDB collection to query.</param>
    /// <param name="queryJson">
    ///   A JSON string representing a valid MongoDB query filter document (e.g. {"providerId":"abc","_id":{"$gt":"xyz"},"seasonInfo.episodeNumber":{"$gte":3}}).
    ///   String literals within the JSON do not require additional escaping beyond standard JSON rules.
    /// </param>
    /// <param name="sortJson">
    ///   Optional JSON string for the $sort stage, e.g. {"_id": 1}.
    ///   When null or empty, no sort stage is added (natural MongoDB order).
    /// </param>
    /// <param name="limit">Maximum documents to return. -1 = unlimited (no $limit stage added).</param>
    /// <returns>List of dictionaries representing matching documents.</returns>
    public async Task<List<Dictionary<string, object>>> ExecuteQueryAsync(string collectionName, string queryJson, string? sortJson = null, int limit = -1)
    {
        try
        {
            // System.Text.Json gives the values as JsonElement, not CLR primitives. The literal
            // null returns an empty list without logging; malformed JSON is logged and also
            // returns empty.
            var queryDocument = JsonSerializer.Deserialize<Dictionary<string, object>>(queryJson);
            if (queryDocument == null) return [];

            return await ExecuteQueryAsync(collectionName, queryDocument, sortJson, limit);
        }
        catch (Exception ex)
        {
            AppConfig.LogError(ex, "Error executing query on collection {CollectionName}: {Query}", collectionName, queryJson);
            return [];
        }
    }

    // Private helper methods
    private string GetCollectionName<TEntity>() where TEntity : BaseEntity
    {
        // Get collection name from attributes
        var entityType = typeof(TEntity);
        var attribute = entityType.GetCustomAttribute<DbCollectionAttribute>();
        // Without DbCollectionAttribute the type name is lowercased, e.g. UserProfile becomes
        // "userprofile".
        return attribute?.CollectionName ?? entityType.Name.ToLowerInvariant();
    }

    private object ConvertIdToPropertyType<TEntity>(string entityId) where TEntity : BaseEntity
    {
        var entityType = typeof(TEntity);
        // Looked up by name on TEntity, so a derived type's Id property type decides the
        // conversion.
        var idProperty = entityType.GetProperty(nameof(BaseEntity.Id));

        if (idProperty == null)
            throw new InvalidOperationException($"Entity type {entityType.Name} does not have an Id property");

        var idType = idProperty.PropertyType;

        // Handle common ID types
        if (idType == typeof(DbObjectId))
            return new DbObjectId(entityId);
        if (idType == typeof(string))
            return entityId;
        // Guid.Parse throws FormatException on malformed input; the callers' catch turns that into
        // a null or empty result.
        if (idType == typeof(Guid))
            return Guid.Parse(entityId);

        // Nullable forms of the ID types
        if (idType == typeof(DbObjectId?))
            return new DbObjectId(entityId);
        if (idType == typeof(Guid?))
            return Guid.Parse(entityId);

        // Any other scalar ID type
        try
        {
            // Covers other IConvertible types: "42" with a long Id gives 42L, while "abc" fails
            // and is rethrown wrapped with the entity name.
            return Convert.ChangeType(entityId, idType);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Cannot convert string '{entityId}' to type {idType.Name} for entity {entityType.Name}", ex);
        }
    }

    private IEnumerable<object> ConvertIdsToPropertyType<TEntity>(IEnumerable<string> entityIds) where TEntity : BaseEntity
    {
        // Select is lazy: nothing converts here, and each enumeration of the result converts every
        // id again.
        return entityIds.Select(ConvertIdToPropertyType<TEntity>);
    }
}
