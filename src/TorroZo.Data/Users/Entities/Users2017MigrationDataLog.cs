/*
 * Maps rows of Users_2017_MigrationDataLog, each pairing a new user id with a legacy user id, a
 * username and a stored password value.
 */
namespace TorroZo.Data.Users.Entities;

[RestmeTable("Users_2017_MigrationDataLog", ExcludedColumns = new[] { "Id", "Status" })]
public class Users2017MigrationDataLog : BaseEntity
{
    // Both user id columns are marked as primary-key columns.
    [RestmeDbColumn(RestmeDbColumnType.IntPrimaryKey, columnName: "NewUserId")]
    public long NewUserId { get; set; }

    [RestmeDbColumn(RestmeDbColumnType.IntPrimaryKey, columnName: "LegacyUserId")]
    public long LegacyUserId { get; set; }

    [RestmeDbColumn(default(RestmeDbColumnType), columnName: "Md5Password")]
    public string Md5Password { get; set; }

    [RestmeDbColumn(default(RestmeDbColumnType), columnName: "Username")]
    public string Username { get; set; }
}
