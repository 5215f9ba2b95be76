-- Sales orders and their items, quotes and their items, sales channels and their categories; payment
-- transactions, methods and solutions, and the sites and countries that a payment solution is limited to.
create table SalesOrders
(
    Id                              bigserial primary key,
    Status                          int not null default 0,
    AccountId                       bigint,
    CurrencyId                      bigint,
    CurrencyRateToBaseCurrency      numeric(18, 4),
    CustomerId                      bigint,
    CustomerName                    text,
    CustomerEmail                   text,
    CustomerVatNumber               text,
    CustomerContactId               bigint,
    AssociatedSiteId                bigint,
    SalesChannelId                  bigint,
    OrderStatus                     int not null default 0,
    BillingAddressId                bigint,
    ShippingAddressId               bigint,
    ShippingAddressPostcode         text,
    ShippingAddressCountry          text,
    ShippingMethodId                bigint,
    ShippingMethodName              text,
    ItemsSubtotalExclTax            numeric(18, 4),
    ItemsSubtotalTax                numeric(18, 4),
    ItemLevelDiscountExclTax        numeric(18, 4),
    ItemLevelDiscountTax            numeric(18, 4),
    ShippingCostExclTax             numeric(18, 4),
    ShippingCostTax                 numeric(18, 4),
    ShippingCostDiscountExclTax     numeric(18, 4),
    ShippingCostDiscountTax         numeric(18, 4),
    PaymentAdditionalChargesExclTax numeric(18, 4),
    PaymentAdditionalChargesTax     numeric(18, 4),
    OrderLevelDiscountExclTax       numeric(18, 4),
    OrderLevelDiscountTax           numeric(18, 4),
    OrderTotalExclTax               numeric(18, 4),
    OrderTotalTax                   numeric(18, 4),
    CreatedOnUtc                    timestamp default sysutcdatetime(),
    UpdatedOnUtc                    timestamp
);

create table SalesOrderItems
(
    Id                  bigserial primary key,
    Status              int not null default 0,
    OrderId             bigint,
    ProductId           bigint,
    ProductSku          text,
    ProductVariantSku   text,
    Quantity            numeric(18, 4),
    ShippingRateGroupId bigint,
    SubtotalExclTax     numeric(18, 4),
    SubtotalTax         numeric(18, 4)
);

create table SalesQuotes
(
    Id                bigserial primary key,
    Status            int not null default 0,
    AccountId         bigint,
    CustomerId        bigint,
    SalesChannelId    bigint,
    BillingAddressId  bigint,
    ShippingAddressId bigint,
    UpdatedOnUtc      timestamp
);

create table SalesQuoteItems
(
    Id      bigserial primary key,
    Status  int not null default 0,
    QuoteId bigint
);

create table SalesChannels
(
    Id                              bigserial primary key,
    Status                          int not null default 0,
    AccountId                       bigint,
    Name                            text,
    ChannelType                     int not null default 0,
    ChannelCategoryId               bigint,
    AssociatedSiteId                bigint,
    DefaultCurrencyId               bigint,
    DefaultCountryId                bigint,
    DefaultCustomerId               bigint,
    DefaultCustomerGroupId          bigint,
    DefaultPriceGroupId             bigint,
    DefaultPaymentSolutionId        bigint,
    DefaultShippingMethodId         bigint,
    DefaultInventoryLocationId      bigint,
    StockOperationType              int not null default 0,
    IsPromoterChannel               boolean,
    PromoterPriceGroupMappingMethod int not null default 0,
    PromoterMappingPriceGroupName   text,
    MigrateExistPrice               boolean,
    CreatedOnUtc                    timestamp
);

create table SalesChannelCategories
(
    Id        bigserial primary key,
    Status    int not null default 0,
    AccountId bigint,
    ParentId  bigint,
    Name      text,
    HasChild  boolean
);

create table PaymentTransactions
(
    Id                bigserial primary key,
    Status            int not null default 0,
    AccountId         bigint,
    CustomerId        bigint,
    SalesOrderId      bigint,
    CurrencyId        bigint,
    PaymentMethodId   bigint,
    PaymentSolutionId bigint,
    PaymentStatus     int not null default 0,
    CreatedOnUtc      timestamp default sysutcdatetime(),
    UpdatedOnUtc      timestamp
);

create table PaymentMethods
(
    Id                bigserial primary key,
    Status            int not null default 0,
    VendorAccountId   bigint,
    CustomerId        bigint,
    PaymentSolutionId bigint
);

create table PaymentSolutions
(
    Id                  bigserial primary key,
    Status              int not null default 0,
    AccountId           bigint,
    SolutionType        int not null default 0,
    DisplayName         text,
    SolutionSettingJson text
);

-- No Id here: the commands' subqueries name the solution's id unqualified ("paymentSolutionId=id").
create table PaymentSolutions_Sites
(
    PaymentSolutionId bigint,
    SiteId            bigint,
    IsExclusion       boolean
);

create table PaymentSolutions_Countries
(
    PaymentSolutionId bigint,
    CountryId         bigint,
    IsExclusion       boolean
);
