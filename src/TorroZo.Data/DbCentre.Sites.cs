/*
 * Adds to DbCentre the query objects for sites, domain names, routes, product view histories, site
 * contents and versions, navigation items, themes and templates, cart items and file items. It
 * also defines two query classes that read sites and site contents through views. Several
 * association properties take only the DbCentre and pass no table name. Each property builds a new
 * query object on every read.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Sites;
using TorroZo.Common.Storage;
using TorroZo.Data.Sites;
using TorroZo.Data.Storage.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public OSiteDbQuery OSites => new(this);
    public RestmeDbQuery<DomainName> DomainNames => new(this, "DomainNames");
    public RestmeDbQuery<OSiteRoute> OSiteRoutes => new(this, "OSiteRoutes");
    public RestmeDbQuery<OSiteProductViewHistory> OSiteProductViewHistories => new(this, "OSiteProductViewHistories");
    /// <summary>
    /// Site product categories are stored in EntityCategories_SiteProduct, using the shared
    /// EntityCategoryAssociation type.
    /// </summary>
    public RestmeDbQuery<EntityCategoryAssociation> EntityCategorySiteProductAssociations =>
        new(this, "EntityCategories_SiteProduct");
    public OSiteContentDbQuery OSiteContents => new(this);
    public RestmeDbQuery<OSiteContentVersionAssociation> OSiteContentVersionAssociations =>
        new(this, "OSiteContentVersionAssociations");
    /// <summary>
    /// The view name is given as the table, so navigation items are read from
    /// vw_OSiteNavigationItems directly.
    /// </summary>
    public RestmeDbQuery<OSiteNavigationItem> OSiteNavigationItems => new(this, "vw_OSiteNavigationItems");
    /// <summary>
    /// This property and the three file item associations below pass no table name, leaving the
    /// table to the base constructor.
    /// </summary>
    public RestmeDbQuery<OSiteNavigationItemAssociation> EntityCategorySiteNavigationItemAssociation => new(this);
    public RestmeDbQuery<EntityCategoryLanguageAssociation> EntityCategoryLanguageAssociations =>
        new(this, "EntityCategories_Language");
    public RestmeDbQuery<OSiteTheme> OSiteThemes => new(this, "OSiteThemes");
    public RestmeDbQuery<OSiteThemeTemplate> OSiteThemeTemplates => new(this, "OSiteThemeTemplates");
    /// <summary>
    /// Cart items are stored in OSiteCartItems.
    /// </summary>
    public RestmeDbQuery<CartItem> CartItems => new(this, "OSiteCartItems");
    public RestmeDbQuery<FileItem> FileItems => new(this, "FileItems");
    public RestmeDbQuery<FileItemSiteAssociation> FileItemSiteAssociations => new(this);
    public RestmeDbQuery<FileItemSiteContentAssociation> FileItemSiteContentAssociations => new(this);
    public RestmeDbQuery<FileItemImportExportAssociation> FileItemImportExportAssociations => new(this);
    /// <summary>
    /// Import and export file items are read from vw_ImportExportFileItems, given as the table
    /// name.
    /// </summary>
    public RestmeDbQuery<ImportExportFileItem> FileItemImportsExports => new(this, "vw_ImportExportFileItems");
}

// Sites are written to OSites and read from vw_OSites, which adds the default domain name.
public class OSiteDbQuery(RestmeDb db) : RestmeDbQuery<OSite>(db, "OSites")
{
    public override string CustomSelectTableSource => "vw_OSites";
}

// Contents are written to OSiteContents and read from vw_OSiteContents, which adds the site's default language.
public class OSiteContentDbQuery(RestmeDb db) : RestmeDbQuery<OSiteContent>(db, "OSiteContents")
{
    public override string CustomSelectTableSource => "vw_OSiteContents";
}
