namespace TorroZo;

// The kind of entity that a field, field group, value or category belongs to. The commands name some
// kinds in more than one way; names that mean the same kind share its number.
public enum EntityType
{
    Default,
    Account,
    User,
    Customer = User,
    Contact,
    Product,
    ProductVariant,
    Site,
    OSite = Site,
    SiteSettings = Site,
    WebsiteSettings = Site,
    SiteNavigation = Site,
    SiteTheme,
    OSiteTheme = SiteTheme,
    Theme = SiteTheme,
    SitePage,
    SiteContent = SitePage,
    SiteContentCategory = SitePage,
    SiteProduct,
    SiteProductCategory = SiteProduct,
    SiteNavigationItem,
    StaticPage,
    NavigationMenu,
    Post,
    InventoryLocation,
    UserGroup,
    AccountCustomerGroup = UserGroup,
    CustomEntity,
    LeadSource,
    ClientType,
    SupportRequest,
    FtpServer
}
