/*
 * Bundles a site with the navigation items, countries, languages, payment solutions and shipping
 * methods it has enabled, and its enabled root domains as plain strings, in one entity.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Payments;
using TorroZo.Common.Shipping;

namespace TorroZo.Common.Sites;

// What a storefront needs of its site, kept together in the cache.
public class OSiteCache : BaseEntity
{
    /// <summary>
    /// The site itself; every other member is one of its enabled lists.
    /// </summary>
    public OSite Site { get; set; }

    public OSiteNavigationItemCollection SiteNavigationItems { get; set; }

    public CountryCollection EnabledCountries { get; set; }

    public LanguageCollection EnabledLanguages { get; set; }

    public PaymentSolutionCollection EnabledPaymentSolutions { get; set; }

    public ShippingMethodCollection EnabledShippingMethods { get; set; }

    public string[] EnabledRootDomains { get; set; }
}
