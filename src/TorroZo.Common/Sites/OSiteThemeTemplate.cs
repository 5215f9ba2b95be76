/*
 * A buyable theme template, with its author's account and contact, a price in the currency named
 * by PurchaseCurrencyId, and creation and update times in UTC.
 */
namespace TorroZo.Common.Sites;

public class OSiteThemeTemplate : BaseEntity
{
    public string Name { get; set; }

    public long AuthorAccountId { get; set; }

    public long AuthorContactId { get; set; }

    public decimal PurchasePrice { get; set; }

    public long PurchaseCurrencyId { get; set; }

    // null: for every site
    public long? SpecificForSiteId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class OSiteThemeTemplateCollection : BaseEntityCollection<OSiteThemeTemplate>
{
}
