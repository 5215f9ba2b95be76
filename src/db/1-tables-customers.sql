-- Customers and their groups; addresses, their owners and locations; countries and currencies; leads, targets,
-- opportunities, campaigns and business events.
-- The primary contact and the default addresses of a customer are kept on it (a fixer fills the missing ones).
create table Customers
(
    Id                                   bigserial primary key,
    Status                               int not null default 0,
    OwnerAccountId                       bigint,
    Name                                 text,
    BusinessType                         int not null default 0,
    CountryId                            bigint,
    AssociatedSalesChannelId             bigint,
    BusinessTaxNumber                    text,
    PrimaryEmail                         text,
    OfficePhone                          text,
    AssociatedPrimaryContactId           bigint,
    AssociatedPrimaryContactMobileNumber text,
    DefaultBillingAddressId              bigint,
    DefaultShippingAddressId             bigint,
    DefaultPremiseAddressId              bigint,
    CreatedOnUtc                         timestamp
);

-- The customer groups (entity categories) of a customer, and those of an account.
create table EntityCategories_Customer
(
    EntityCategoryId bigint,
    EntityId         bigint,
    CreatedOnUtc     timestamp default sysutcdatetime()
);

create table EntityCategories_CustomerGroup
(
    EntityCategoryId bigint,
    EntityId         bigint
);

create table Addresses
(
    Id                    bigserial primary key,
    Status                int not null default 0,
    Name                  text,
    CountryId             bigint,
    AddressLocationId     bigint,
    AddressLine1          text,
    ZipPostcode           text,
    ContactFullName       text,
    ContactPhoneNumber    text,
    OwnerAccountId        bigint,
    OwnerCustomerId       bigint,
    OwnerContactId        bigint,
    IsBillingAddress      boolean,
    IsShippingAddress     boolean,
    IsPremiseAddress      boolean,
    IsStaticAddress       boolean,
    StaticCopyOfAddressId bigint
);

-- The owners of an address, and whether it is their default address (of each kind).
create table AddressOwners_Accounts
(
    AddressId         bigint,
    AccountId         bigint,
    IsDefault         boolean,
    IsDefaultBilling  boolean,
    IsDefaultShipping boolean
);

create table AddressOwners_Customers
(
    AddressId         bigint,
    CustomerId        bigint,
    IsDefault         boolean,
    IsDefaultBilling  boolean,
    IsDefaultShipping boolean
);

create table AddressOwners_Contacts
(
    AddressId         bigint,
    ContactId         bigint,
    IsDefault         boolean,
    IsDefaultBilling  boolean,
    IsDefaultShipping boolean
);

create table AddressLocations
(
    Id                      bigserial primary key,
    Status                  int not null default 0,
    CountryId               bigint,
    ShortName               text,
    LongName                text,
    AdministrativeAreaLevel int,
    IsTownCity              boolean
);

create table Countries
(
    Id                 bigserial primary key,
    Status             int not null default 0,
    Name               text,
    ThreeLetterIsoCode text
);

-- The countries enabled for an account, a sales channel, a site (those of a shipping method are in
-- ShippingMethods_Countries).
create table Countries_Accounts
(
    CountryId bigint,
    AccountId bigint
);

create table Countries_SalesChannels
(
    CountryId      bigint,
    SalesChannelId bigint
);

create table Countries_Sites
(
    CountryId bigint,
    SiteId    bigint
);

create table Currencies
(
    Id              bigserial primary key,
    Status          int not null default 0,
    Name            text,
    Display         text,
    ThreeLetterCode text,
    CurrencyType    int not null default 0,
    SystemDefined   boolean
);

create table Currencies_Accounts
(
    AccountId                  bigint,
    CurrencyId                 bigint,
    Status                     int not null default 0,
    IsBaseCurrency             boolean,
    ExchangeRateToBaseCurrency numeric(18, 4),
    LastUpdatedByAccountOnUtc  timestamp
);

-- DoNotCall and DoNotEmail are no unless set (the lead searches compare them with no).
create table Leads
(
    Id                                  bigserial primary key,
    Status                              int not null default 0,
    OwnerAccountId                      bigint,
    Name                                text,
    FirstName                           text,
    LastName                            text,
    BirthDate                           timestamp,
    Email                               text,
    HomePhoneNumber                     text,
    WorkPhoneNumber                     text,
    MobilePhoneNumber                   text,
    Website                             text,
    LeadSourceId                        bigint,
    LeadSourceDescription               text,
    AssignedToUserId                    bigint,
    CampaignId                          bigint,
    PhotoFileItemId                     bigint,
    OpportunityName                     text,
    OpportunityAmount                   numeric(18, 4),
    OpportunityCurrencyId               bigint,
    DoNotCall                           boolean default false,
    DoNotCallRequestedByRecipient       boolean,
    DoNotCallRequestedByRecipientOnUtc  timestamp,
    DoNotEmail                          boolean default false,
    DoNotEmailRequestedByRecipient      boolean,
    DoNotEmailRequestedByRecipientOnUtc timestamp,
    CreatedOnUtc                        timestamp,
    UpdatedOnUtc                        timestamp
);

-- The customers and contacts that a lead was converted to.
create table Leads_ConvertedCustomers
(
    LeadId            bigint,
    CustomerId        bigint,
    ConvertedByUserId bigint,
    CreatedOnUtc      timestamp
);

create table Leads_ConvertedContacts
(
    LeadId            bigint,
    ContactId         bigint,
    ConvertedByUserId bigint,
    CreatedOnUtc      timestamp
);

create table Targets
(
    Id                                  bigserial primary key,
    Status                              int not null default 0,
    OwnerAccountId                      bigint,
    AssignedToUserId                    bigint,
    Name                                text,
    FirstName                           text,
    LastName                            text,
    Email                               text,
    HomePhoneNumber                     text,
    WorkPhoneNumber                     text,
    MobilePhoneNumber                   text,
    FaxNumber                           text,
    PhotoFileItemId                     bigint,
    DoNotCall                           boolean,
    DoNotCallRequestedByRecipient       boolean,
    DoNotCallRequestedByRecipientOnUtc  timestamp,
    DoNotEmail                          boolean,
    DoNotEmailRequestedByRecipient      boolean,
    DoNotEmailRequestedByRecipientOnUtc timestamp,
    CreatedOnUtc                        timestamp,
    UpdatedOnUtc                        timestamp
);

-- The lead that a target was converted to.
create table Targets_ConvertedLeads
(
    TargetId     bigint,
    LeadId       bigint,
    CreatedOnUtc timestamp
);

create table Opportunities
(
    Id                 bigserial primary key,
    Status             int not null default 0,
    AccountId          bigint,
    Name               text,
    OpportunityStageId bigint,
    CurrencyId         bigint,
    OpportunityValue   numeric(18, 4),
    CreatedOnUtc       timestamp
);

create table Campaigns
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    AccountId            bigint,
    Name                 text,
    CampaignTypeId       bigint,
    CampaignCurrencyId   bigint,
    BudgetedCost         numeric(18, 4),
    ExpectedRevenue      numeric(18, 4),
    ExpectedResponseRate numeric(18, 4),
    CreatedByUserId      bigint,
    ManagerUserId        bigint,
    StartedOnUtc         timestamp,
    EndedOnUtc           timestamp
);

create table CampaignTypes
(
    Id        bigserial primary key,
    Status    int not null default 0,
    AccountId bigint,
    Name      text
);

-- The contacts, customers, leads and targets enrolled in a campaign.
create table Contacts_Campaigns
(
    CampaignId   bigint,
    ContactId    bigint,
    Status       int not null default 0,
    CreatedOnUtc timestamp,
    primary key (CampaignId, ContactId)
);

create table Customers_Campaigns
(
    CampaignId   bigint,
    CustomerId   bigint,
    Status       int not null default 0,
    CreatedOnUtc timestamp,
    primary key (CampaignId, CustomerId)
);

create table Leads_Campaigns
(
    CampaignId   bigint,
    LeadId       bigint,
    Status       int not null default 0,
    CreatedOnUtc timestamp,
    primary key (CampaignId, LeadId)
);

create table Targets_Campaigns
(
    CampaignId   bigint,
    TargetId     bigint,
    Status       int not null default 0,
    CreatedOnUtc timestamp,
    primary key (CampaignId, TargetId)
);

create table Business_Events
(
    Id             bigserial primary key,
    Status         int not null default 0,
    OwnerAccountId bigint,
    Name           text,
    EventType      int not null default 0,
    Priority       int,
    StartOnUtc     timestamp,
    EndOnUtc       timestamp,
    FreeBusyStatus int not null default 0,
    IsCompleted    boolean,
    CreatedOnUtc   timestamp
);

-- The targets and leads that a business event is about.
create table Business_Events_Targets
(
    EventId  bigint,
    TargetId bigint
);

create table Business_Events_Leads
(
    EventId bigint,
    LeadId  bigint
);
