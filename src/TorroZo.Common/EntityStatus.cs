namespace TorroZo;

// The database stores the status as a number: queries compare it with 10 (active), 20 (deleted),
// 30 and 90; names that mean the same state share its number.
public enum EntityStatus
{
    Unknown = 0,
    Undefined = Unknown,
    Default = Unknown,
    None = Unknown,
    Active = 10,
    ACTIVE = Active,
    Approved = Active,
    Valid = Active,
    Activated = Active,
    Enabled = Active,
    Deleted = 20,
    DELETED = Deleted,
    ToBeDeleted = 21,
    Inactive = 30,
    INACTIVE = Inactive,
    Deactivated = Inactive,
    Disabled = Inactive,
    Pending = 40,
    New = 41,
    Draft = 42,
    Suspended = 50,
    Restricted = 60,
    Invalid = 70,
    Archived = 90
}
