/*
 * Maps an entity type and a search type to the underscore-prefixed suffix string for that pairing,
 * or to null when no pairing is defined. The first overload dispatches on the EntityType and then
 * on the search type. For CustomEntity it goes on to dispatch on the CustomEntityType argument.
 * The second overload takes only a CustomEntityType. For six values it returns the same template
 * suffixes as the first overload's CustomEntityTable branch, and it adds one product-specification
 * suffix. Both are pure switches with no shared state, so they can be called in any order.
 */
using TorroZo.Common.Entities;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Entities;

/// <summary>
/// Holds only extension methods, so the callers' enum values read as the receiver, for example
/// entityType.GetEntityAssociationTableSuffix(searchType).
/// </summary>
public static class EntityUtils
{
    /// <summary>
    /// Most cases return a suffix for only one or two search types and otherwise break to the final
    /// null. For example, Site with EntityFieldValueTable gives "_SiteSetting", while Site with
    /// EntityFieldTable breaks and gives null. The customEntityType argument is read only in the
    /// CustomEntity case, so its General default matters nowhere else.
    /// </summary>
    public static string? GetEntityAssociationTableSuffix(this EntityType entityType,
                                                          EntityAssociationTableSearchType searchType,
                                                          CustomEntityType customEntityType = CustomEntityType.General)
    {
        switch (entityType)
        {
            case EntityType.Product:
                // Field-group and field searches share one suffix; value and category searches for
                // Product fall through to null.
                if (searchType == EntityAssociationTableSearchType.EntityFieldGroupTable
                    || searchType == EntityAssociationTableSearchType.EntityFieldTable)
                {
                    return "_ProductAttribute";
                }

                break;
            case EntityType.Site:
                if (searchType == EntityAssociationTableSearchType.EntityFieldValueTable)
                {
                    return "_SiteSetting";
                }

                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_SiteNavigation";
                }

                break;
            case EntityType.Post:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_SitePostCategory";
                }

                break;
            // Gives the same suffix as Site's category search, so Site and NavigationMenu resolve
            // to the same category suffix.
            case EntityType.NavigationMenu:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_SiteNavigation";
                }

                break;
            case EntityType.ProductVariant:
                if (searchType == EntityAssociationTableSearchType.EntityFieldValueTable)
                {
                    return "_ProductVariant";
                }

                break;
            // Returns before searchType is checked, so every search type, including ones other
            // cases reject, gets this suffix.
            case EntityType.SiteTheme:
                return "_SiteThemeTemplate";
            case EntityType.SitePage:
                // Value and category searches both yield "_SiteContent"; any other search type
                // breaks to null.
                if (searchType == EntityAssociationTableSearchType.EntityFieldValueTable)
                {
                    return "_SiteContent";
                }

                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_SiteContent";
                }

                break;

            case EntityType.SiteProduct:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_SiteProduct";
                }

                break;
            // Account has no body of its own and shares the InventoryLocation branch, so Account
            // with EntityCategoryTable yields "_InventoryLocation".
            case EntityType.Account:
            case EntityType.InventoryLocation:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_InventoryLocation";
                }

                break;
            //Customer Group
            case EntityType.UserGroup:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_CustomerGroup";
                }

                break;
            case EntityType.User:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_Customer";
                }

                break;
            case EntityType.Contact:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_Contact";
                }

                break;
            // Every path in this case returns, so control never reaches the LeadSource case below
            // it. With General, the whole inner switch is skipped and every search type gets
            // "_CustomEntity".
            case EntityType.CustomEntity:
                if (customEntityType != CustomEntityType.General)
                {
                    switch (searchType)
                    {
                        // Page and Post share "_SiteContent". Custom types not listed here, such
                        // as ProductVariant, get "_CustomEntity" rather than null.
                        case EntityAssociationTableSearchType.EntityFieldValueTable:
                            switch (customEntityType)
                            {
                                case CustomEntityType.PageArchive:
                                    return "_SitePageCategory";
                                case CustomEntityType.Page:
                                case CustomEntityType.Post:
                                    return "_SiteContent";
                                case CustomEntityType.PostArchive:
                                    return "_SitePostCategory";
                                case CustomEntityType.SiteArchive:
                                    return "_SiteProductCategory";
                                case CustomEntityType.Product:
                                    return "_SiteProduct";
                                default:
                                    return "_CustomEntity";
                            }

                        // Only the six listed types have a template suffix. SiteArchive maps to
                        // the ProductArchive name, and every other type returns null.
                        case EntityAssociationTableSearchType.CustomEntityTable:
                            switch (customEntityType)
                            {
                                case CustomEntityType.PageArchive:
                                    return "_SiteThemeTemplate_PageArchive";
                                case CustomEntityType.Page:
                                    return "_SiteThemeTemplate_Page";
                                case CustomEntityType.PostArchive:
                                    return "_SiteThemeTemplate_PostArchive";
                                case CustomEntityType.Post:
                                    return "_SiteThemeTemplate_Post";
                                case CustomEntityType.SiteArchive:
                                    return "_SiteThemeTemplate_ProductArchive";
                                case CustomEntityType.Product:
                                    return "_SiteThemeTemplate_Product";
                                default:
                                    return null;
                            }

                        // Both the listed types and the default return "_CustomEntity", so the
                        // result is the same for every non-General custom type.
                        case EntityAssociationTableSearchType.EntityFieldTable:
                            switch (customEntityType)
                            {
                                case CustomEntityType.PostArchive:
                                case CustomEntityType.PageArchive:
                                case CustomEntityType.Product:
                                case CustomEntityType.Post:
                                case CustomEntityType.Page:
                                    return "_CustomEntity";
                                default:
                                    return "_CustomEntity";
                            }

                        // Returns "_CustomEntity" for every non-General custom type without
                        // checking which one.
                        case EntityAssociationTableSearchType.EntityFieldGroupTable:
                            return "_CustomEntity";
                        // Covers the search types not matched above, such as EntityCategoryTable.
                        // The six listed custom types yield null, and any other custom type yields
                        // "_CustomEntity".
                        default:
                            switch (customEntityType)
                            {
                                case CustomEntityType.Post:
                                case CustomEntityType.Page:
                                case CustomEntityType.PostArchive:
                                case CustomEntityType.PageArchive:
                                case CustomEntityType.Product:
                                case CustomEntityType.SiteArchive:
                                    return null;
                                default:
                                    return "_CustomEntity";
                            }
                    }
                }
                else
                {
                    return "_CustomEntity";
                }

            case EntityType.LeadSource:
                if (searchType == EntityAssociationTableSearchType.EntityCategoryTable)
                {
                    return "_LeadSource";
                }

                break;
        }

        // Reached only through a break, that is, when the entity type has no case or its case has
        // no suffix for the requested search type.
        return null;
    }

    /// <summary>
    /// Has no search-type argument. For the six content types its results equal the first
    /// overload's CustomEntityTable results, and it also maps the two product-specification types.
    /// </summary>
    public static string? GetEntityAssociationTableSuffix(this CustomEntityType entityType)
    {
        switch (entityType)
        {
            case CustomEntityType.PageArchive:
                return "_SiteThemeTemplate_PageArchive";
            case CustomEntityType.Page:
                return "_SiteThemeTemplate_Page";
            case CustomEntityType.PostArchive:
                return "_SiteThemeTemplate_PostArchive";
            case CustomEntityType.Post:
                return "_SiteThemeTemplate_Post";
            case CustomEntityType.SiteArchive:
                return "_SiteThemeTemplate_ProductArchive";
            case CustomEntityType.Product:
                return "_SiteThemeTemplate_Product";
            // Both values share one suffix, although the first overload's CustomEntityTable branch
            // returns null for them.
            case CustomEntityType.ProductSpecificationLink:
            case CustomEntityType.ProductVariant:
                return "_Product_ProductSpecification";
            // Any other value, including General, returns null.
            default:
                return null;
        }
    }
}
