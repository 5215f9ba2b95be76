-- Products and their variants, attribute associations, pictures, categories, reviews and performance;
-- measure units; stock and inventory locations; tier prices, their history and groups; promoter products.
create table Products
(
    Id                               bigserial primary key,
    Status                           int not null default 0,
    AccountId                        bigint,
    Name                             text,
    Sku                              text,
    Barcode                          text,
    ProductCategoryId                bigint,
    TaxCategoryId                    bigint,
    ShippingRateGroupId              bigint,
    DefaultStockMeasureUnitId        bigint,
    DefaultUnitPriceTierPriceGroupId bigint,
    SortOrder                        bigint,
    IsEndProduct                     boolean,
    IsSpecificationTemplate          boolean,
    SpecificationTemplateEntityId    bigint,
    IsPromoterProduct                boolean,
    IsPromoterCreatedProduct         boolean,
    RecommendedSellingPrice          numeric(18, 4),
    BasePrice                        numeric(18, 4),
    StockControlEnabled              boolean,
    ForceOutOfStock                  boolean,
    CreatedOnUtc                     timestamp,
    UpdatedOnUtc                     timestamp
);

-- A product offered to a promoter's sales channel.
create table Products_Promoting
(
    Id                        bigserial primary key,
    Status                    int not null default 0,
    ProductId                 bigint,
    AppliedOnUtc              timestamp,
    PromotingType             int not null default 0,
    ApprovalStatus            int default 0,
    ApprovedOnUtc             timestamp,
    PriceGroupId              bigint,
    SalesChannelId            bigint,
    SalesChannelType          int not null default 0,
    PromoterProductCategoryId bigint
);

-- A product imported from a promoter's product.
create table Products_PromoterCreatedProducts
(
    OriginalProductId bigint,
    DerivedProductId  bigint,
    CreatedOnUtc      timestamp,
    LastUpdatedOnUtc  timestamp
);

create table ProductVariants
(
    Id                        bigserial primary key,
    Status                    int not null default 0,
    ProductId                 bigint,
    Name                      text,
    VariantSku                text,
    VariantBarcode            text,
    SortOrder                 bigint,
    IsDefaultVariant          boolean,
    ForceOutOfStock           boolean,
    DefaultStockMeasureUnitId bigint,
    CreatedOnUtc              timestamp,
    UpdatedOnUtc              timestamp
);

-- The attribute values (entity field values) of a variant, and the attributes (entity fields) and their
-- groups of a product; the entity field commands reach the same tables by their suffixes.
create table EntityFieldValues_ProductVariant
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityFields_ProductAttribute
(
    EntityId      bigint,
    EntityFieldId bigint
);

create table EntityFieldGroups_ProductAttribute
(
    EntityId           bigint,
    EntityFieldGroupId bigint
);

-- The pictures (file items) of a product and of its variants.
create table FileItems_ProductPictures
(
    FileItemId       bigint,
    ProductId        bigint,
    ProductVariantId bigint,
    SortOrder        int,
    IsDefaultPicture boolean
);

-- A product's own picture has no variant: stored as NULL, as the commands' SQL reads it ("ProductVariantId is
-- null"), where the association entity writes 0.
create trigger FileItems_ProductPictures_NoVariantAsNull
    before insert or update
    on FileItems_ProductPictures
    for each row
execute function ZeroAsNull('ProductVariantId');

create table ProductCategories
(
    Id        bigserial primary key,
    Status    int not null default 0,
    AccountId bigint,
    ParentId  bigint,
    Name      text,
    SortOrder int,
    HasChild  boolean
);

create table ProductReviews
(
    Id               bigserial primary key,
    Status           int not null default 0,
    ProductId        bigint,
    SiteId           bigint,
    SalesChannelId   bigint,
    ReviewedByUserId bigint,
    Stars            int,
    ReviewedOnUtc    timestamp
);

create table ProductPerformances
(
    Id             bigserial primary key,
    Status         int not null default 0,
    ProductId      bigint,
    SiteId         bigint,
    SalesChannelId bigint
);

create table MeasureUnits
(
    Id                     bigserial primary key,
    Status                 int not null default 0,
    AccountId              bigint,
    Name                   text,
    CloneFromMeasureUnitId bigint
);

create table MeasureUnitsInProducts
(
    ProductId        bigint,
    MeasureUnitId    bigint,
    IsBaseUnit       boolean,
    VolumeToBaseUnit numeric(18, 4)
);

create table MeasureUnitsInGroups
(
    UnitId      bigint,
    UnitGroupId bigint
);

create table ProductStocks
(
    Id                     bigserial primary key,
    Status                 int not null default 0,
    ProductId              bigint,
    ProductVariantId       bigint,
    InventoryLocationId    bigint,
    StockMeasurementUnitId bigint,
    Volume                 numeric(18, 4),
    LastUpdatedOnUtc       timestamp
);

create table ProductStockOperationLogs
(
    Id               bigserial primary key,
    Status           int not null default 0,
    ProductStockId   bigint,
    OperationType    int not null default 0,
    MeasureUnitId    bigint,
    Volume           numeric(18, 4),
    VolumeInBaseUnit numeric(18, 4),
    SalesOrderId     bigint,
    CreatedByUserId  bigint,
    CreatedOnUtc     timestamp
);

-- The inventory locations (entity categories) of an account.
create table EntityCategories_InventoryLocation
(
    EntityId         bigint,
    EntityCategoryId bigint,
    LocationCode     text
);

create table TierPrices
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    ProductId            bigint,
    ProductVariantId     bigint,
    TierPriceGroupId     bigint,
    MeasureUnitId        bigint,
    CurrencyId           bigint,
    UnitPrice            numeric(18, 4),
    MinimumOrderQuantity int,
    MaximumOrderQuantity int,
    IsDefaultPrice       boolean,
    IsCostPrice          boolean,
    CreatedOnUtc         timestamp,
    UpdatedOnUtc         timestamp
);

-- A price of the product itself (no variant) or of no price group is stored with NULL there, as the commands'
-- SQL reads it ("productVariantId is null", "TierPriceGroupId is null"), where the entity writes 0.
create trigger TierPrices_NoneAsNull
    before insert or update
    on TierPrices
    for each row
execute function ZeroAsNull('ProductVariantId', 'TierPriceGroupId');

create table TierPriceHistories
(
    Id                   bigserial primary key,
    Status               int not null default 0,
    TierPriceId          bigint,
    TierPriceGroupId     bigint,
    MeasureUnitId        bigint,
    CurrencyId           bigint,
    UnitPrice            numeric(18, 4),
    MinimumOrderQuantity int,
    MaximumOrderQuantity int,
    PriceChangeType      int not null default 0,
    LoggedOnUtc          timestamp
);

create table TierPriceGroups
(
    Id        bigserial primary key,
    Status    int not null default 0,
    AccountId bigint,
    Name      text,
    IsDefault boolean
);
