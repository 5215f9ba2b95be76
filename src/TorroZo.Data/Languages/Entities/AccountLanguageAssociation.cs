/*
 * Maps rows of the Languages_Accounts table, each pairing one language with one account, with the
 * Id and Status columns excluded from the mapping.
 */
namespace TorroZo.Data.Languages.Entities;

[RestmeTable("Languages_Accounts", ExcludedColumns = new[] { "Id", "Status" })]
public class AccountLanguageAssociation : BaseEntity
{
    [RestmeDbColumn(RestmeDbColumnType.INT, null, "LanguageId")]
    public long LanguageId { get; set; }

    [RestmeDbColumn(RestmeDbColumnType.INT, null, "AccountId")]
    public long AccountId { get; set; }
}

public class AccountLanguageAssociationCollection : BaseEntityCollection<AccountLanguageAssociation>
{
}
