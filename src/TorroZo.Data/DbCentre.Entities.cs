/*
 * Adds to DbCentre the query objects for custom entities, entity fields and their values,
 * categories, data forms and tags. It also defines OwnerTagDbQuery, which reads each owner's tag
 * table through a view. Every tag owner gets its own Tags_* table, so adding an owner kind means
 * adding a property with its table name.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Forms;
using TorroZo.Common.Tags;
using TorroZo.Data.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public RestmeDbQuery<CustomEntity> CustomEntities => new(this, "CustomEntities");
    public RestmeDbQuery<EntityField> EntityFields => new(this, "EntityFields");
    public RestmeDbQuery<EntityFieldGroup> EntityFieldGroups => new(this, "EntityFieldGroups");
    public RestmeDbQuery<EntityFieldValue> EntityFieldValues => new(this, "EntityFieldValues");

    /// <summary>
    /// Field values that belong to site theme templates are kept in their own table, apart from
    /// EntityFieldValues.
    /// </summary>
    public RestmeDbQuery<ThemeSettingValueAssociation> EntityFieldValuesInSiteThemeTemplates =>
        new(this, "EntityFieldValues_SiteThemeTemplate");

    public RestmeDbQuery<EntityCategory> EntityCategories => new(this, "EntityCategories");

    /// <summary>
    /// The same EntityCategoryAssociation type is used for other category link tables elsewhere.
    /// Only the table name passed in tells them apart.
    /// </summary>
    public RestmeDbQuery<EntityCategoryAssociation> EntityCategorySiteContentAssociations =>
        new(this, "EntityCategories_SiteContent");

    public RestmeDbQuery<DataForm> DataForms => new(this, "DataForms");
    public RestmeDbQuery<DataFormRecord> DataFormRecords => new(this, "DataFormRecords");

    public RestmeDbQuery<EntityTag> Tags => new(this, "Tags");
    public OwnerTagDbQuery<ProductEntityTag> ProductTags => new(this, "Tags_Products");
    public OwnerTagDbQuery<LeadEntityTag> LeadTags => new(this, "Tags_Leads");
    public OwnerTagDbQuery<TargetEntityTag> TargetTags => new(this, "Tags_Targets");
    public OwnerTagDbQuery<CustomerEntityTag> CustomerTags => new(this, "Tags_Customers");
    public OwnerTagDbQuery<ProjectEntityTag> ProjectTags => new(this, "Tags_Projects");
    public OwnerTagDbQuery<TaskEntityTag> TaskTags => new(this, "Tags_Tasks");
    public OwnerTagDbQuery<SiteContentEntityTag> SiteContentTags => new(this, "Tags_SiteContents");
    public OwnerTagDbQuery<SiteProductEntityTag> SiteProductTags => new(this, "Tags_SiteProducts");
}

// The tags of an owner are written to their Tags_* table and read from its view, which adds the tag's name.
public class OwnerTagDbQuery<T>(RestmeDb db, string tableName) : RestmeDbQuery<T>(db, tableName)
{
    /// <summary>
    /// The view name is derived from the table name, so Tags_Products is read from
    /// vw_Tags_Products.
    /// </summary>
    public override string CustomSelectTableSource => "vw_" + TableName;
}
