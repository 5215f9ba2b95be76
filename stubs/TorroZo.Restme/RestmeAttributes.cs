// Stand-in for the maker's Restme.Dapper attributes (TorroZo.Restme.Dapper.Common), written from
// their callers: [RestmeTable] names an entity's table and the columns left out of writes;
// [RestmeDbColumn] marks a mapped property.
namespace TorroZo.Restme.Dapper.Common;

public enum RestmeDbColumnType
{
    NormalColumn,
    DataColumn,
    ForeignKey,
    AssociatedKey,
    IntPrimaryKey,
    MapFromSql,
    ReadOnly,
    Boolean,
    INT,
    xLong,
    UInt64
}

[AttributeUsage(AttributeTargets.Class)]
public class RestmeTableAttribute(string tableName) : Attribute
{
    public string TableName { get; } = tableName;
    public string[] ExcludedColumns { get; set; } = [];
}

[AttributeUsage(AttributeTargets.Property)]
public class RestmeDbColumnAttribute(RestmeDbColumnType type = RestmeDbColumnType.NormalColumn,
    string dbType = null, string columnName = null) : Attribute
{
    public RestmeDbColumnType Type { get; } = type;
    public string DbType { get; } = dbType;
    public string ColumnName { get; set; } = columnName;
    public string EntityPropertyKeyName { get; set; }
}
