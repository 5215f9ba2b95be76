/*
 * Adds to DbCentre the query objects for account roles, users and their claims and tokens,
 * contacts, app clients, licenses, languages and system settings. Each property is bound to this
 * DbCentre and usually to a named table. A new query object is built on every read of a property,
 * so settings made on one returned instance don't carry over to the next read. Specialised query
 * classes take only the DbCentre.
 */
using TorroZo.Common.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Licensing;
using TorroZo.Common.Systems;
using TorroZo.Common.Users;
using TorroZo.Data.Languages.Entities;
using TorroZo.Data.Users;
using TorroZo.Data.Users.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public RestmeDbQuery<AccountCustomRole> AccountCustomRoles => new(this, "TorroZoAccounts_CustomUserRoles");
    public RestmeDbQuery<AccountUserRoleAssociation> AccountUserRoleAssociations => new(this, "AccountUserRoleAssociations");
    public TorroZoUserDbQuery Users => new(this);
    public RestmeDbQuery<UserClaim> UserClaims => new(this, "UserClaims");
    public RestmeDbQuery<UserToken> UserTokens => new(this, "UserTokens");
    /// <summary>
    /// No table name is passed here, so the base query's own constructor decides the table.
    /// </summary>
    public RestmeDbQuery<Users2017MigrationDataLog> Users2017MigrationDataLog => new(this);
    public ContactDbQuery Contacts => new(this);
    public ContactUserAssociationDbQuery ContactUserAssociations => new(this);
    public RestmeDbQuery<ContactAccountAssociation> ContactAccountAssociations => new(this, "Contacts_Accounts");
    public RestmeDbQuery<ContactCustomerAssociation> ContactCustomerAssociations => new(this, "Contacts_Customers");
    public AppClientDbQuery AppClients => new(this);
    public RestmeDbQuery<AppToken> AppTokens => new(this, "AppTokens");
    public RestmeDbQuery<AppAuthorization> AppAuthorizations => new(this, "AppAuthorizations");
    public RestmeDbQuery<License> Licenses => new(this, "Licenses");
    /// <summary>
    /// Writes go to Licenses_Entitlements while selects read vw_Licenses_Entitlements, set through
    /// the object initializer rather than a subclass override.
    /// </summary>
    public RestmeDbQuery<LicenseEntitlement> LicenseEntitlements =>
        new(this, "Licenses_Entitlements") { CustomSelectTableSource = "vw_Licenses_Entitlements" };
    public RestmeDbQuery<Language> Languages => new(this, "Languages");
    /// <summary>
    /// Like the next property, this takes only the DbCentre and passes no table name.
    /// </summary>
    public RestmeDbQuery<SiteLanguageAssociation> LanguagesInSites => new(this);
    public RestmeDbQuery<AccountLanguageAssociation> LanguagesInAccounts => new(this);
    public RestmeDbQuery<SystemSetting> SystemSettings => new(this, "SystemSettings");
}
