namespace TorroZo.Common.Addresses;

// A region, county or town of a country.
public class AddressLocation : BaseEntity
{
    public long CountryId { get; set; }

    public string ShortName { get; set; }

    public string LongName { get; set; }

    public int AdministrativeAreaLevel { get; set; }

    public bool IsTownCity { get; set; }
}

public class AddressLocationCollection : BaseEntityCollection<AddressLocation>
{
}
