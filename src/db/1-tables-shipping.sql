-- Promotions, their codes and criteria; tax rates and categories; shipping methods, their links, rates and rate groups.
create table Promotions
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    AccountId            bigint,
    Name                 text,
    PromotionType        int,
    StartFromUtc         timestamp,
    EndOnUtc             timestamp,
    RequirePromotionCode boolean,
    SiteId               bigint,
    SalesChannelId       bigint,
    CountryId            bigint,
    PaymentSolutionId    bigint,
    ShippingMethodId     bigint
);

create table Promotions_Codes
(
    Id           bigserial primary key,
    Status       int not null default 0,
    PromotionId  bigint,
    Code         text,
    UsageLimit   int,
    Usage        int,
    CreatedOnUtc timestamp
);

create table Promotions_Criteria
(
    Id                         bigserial primary key,
    Status                     int not null default 0,
    PromotionId                bigint,
    AssociatedProductId        bigint,
    AssociatedProductVariantId bigint,
    AssociatedCustomerGroupId  bigint,
    MinimumItemQuantity        numeric(18, 4),
    MaximumItemQuantity        numeric(18, 4),
    MinimumOrderValue          numeric(18, 4),
    MaximumOrderValue          numeric(18, 4)
);

create table TaxRates
(
    Id            bigserial primary key,
    Status        int not null default 0,
    AccountId     bigint,
    CountryId     bigint,
    TaxCategoryId bigint,
    Rate          numeric(18, 4)
);

create table TaxCategories
(
    Id        bigserial primary key,
    Status    int not null default 0,
    AccountId bigint,
    ParentId  bigint,
    Name      text,
    HasChild  boolean
);

create table ShippingMethods
(
    Id                  bigserial primary key,
    Status              int not null default 0,
    AccountId           bigint,
    Name                text,
    SortOrder           int,
    RateCalculationType int
);

-- The links of a shipping method: limited to (or, IsExclusion, excluded from) sites, channels, countries, locations.
create table ShippingMethods_Sites
(
    ShippingMethodId bigint,
    SiteId           bigint,
    IsExclusion      boolean
);

create table ShippingMethods_SalesChannels
(
    ShippingMethodId bigint,
    SalesChannelId   bigint,
    IsExclusion      boolean
);

create table ShippingMethods_Countries
(
    ShippingMethodId bigint,
    CountryId        bigint,
    IsExclusion      boolean
);

create table ShippingMethods_AddressLocations
(
    ShippingMethodId  bigint,
    AddressLocationId bigint,
    IsExclusion       boolean
);

create table ShippingRates
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    AccountId            bigint,
    ShippingMethodId     bigint,
    RateGroupId          bigint,
    Rate                 numeric(18, 4),
    MinRateTotalPerOrder numeric(18, 4),
    MaxRateTotalPerOrder numeric(18, 4),
    TaxRate              numeric(18, 4),
    ShippingRateCriteria text
);

-- A rate of no group is stored with NULL there, as the commands' SQL reads it ("RateGroupId is null"), where the
-- entity writes 0.
create trigger ShippingRates_NoGroupAsNull
    before insert or update
    on ShippingRates
    for each row
execute function ZeroAsNull('RateGroupId');

create table ShippingRateGroups
(
    Id                        bigserial primary key,
    Status                    int not null default 0,
    AccountId                 bigint,
    Name                      text,
    IsDefault                 boolean,
    RateCalculationBaseVolume numeric(18, 4),
    QuantityRounding          int
);
