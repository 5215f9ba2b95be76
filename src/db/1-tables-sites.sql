-- Sites and their domain names, routes (permalinks), the categories of site products, contents, navigation
-- items, themes and theme templates, carts, product view history, and stored files with what they are attached to.
create table OSites
(
    Id                         bigserial primary key,
    Status                     int not null default 0,
    AccountId                  bigint,
    Name                       text,
    DefaultLanguageId          bigint,
    DefaultDomainNameId        bigint,
    SalesChannelId             bigint,
    DefaultCurrencyId          bigint,
    DefaultCountryId           bigint,
    DefaultPaymentSolutionId   bigint,
    DefaultShippingMethodId    bigint,
    DefaultCustomerGroupId     bigint,
    DefaultPriceGroupId        bigint,
    DefaultInventoryLocationId bigint,
    CreatedOnUtc               timestamp
);

create table DomainNames
(
    Id             bigserial primary key,
    Status         int not null default 0,
    AccountId      bigint,
    SiteId         bigint,
    RootDomainName text
);

create table OSiteRoutes
(
    Id               bigserial primary key,
    Status           int not null default 0,
    SiteId           bigint,
    SiteContentType  int not null default 0,
    ProductId        bigint,
    FileItemId       bigint,
    SiteContentId    bigint,
    EntityCategoryId bigint,
    UrlExpression    text,
    DomainExpression text,
    IsPrimary        boolean
);

-- A route of no product or no category is stored with NULL there, as the commands' SQL reads it ("productId is
-- null", "EntityCategoryId is null"), where the entity writes 0.
create trigger OSiteRoutes_NoneAsNull
    before insert or update
    on OSiteRoutes
    for each row
execute function ZeroAsNull('ProductId', 'EntityCategoryId');

-- The site product categories (entity categories) that a product sits in.
create table EntityCategories_SiteProduct
(
    EntityId             bigint,
    EntityCategoryId     bigint,
    IsFeatured           boolean,
    FeaturedExpiresOnUtc timestamp,
    IsNew                boolean,
    NewExpiresOnUtc      timestamp
);

create table OSiteProductViewHistories
(
    Id                bigserial primary key,
    Status            int not null default 0,
    AccountId         bigint,
    SiteId            bigint,
    ProductId         bigint,
    ProductVariantId  bigint,
    UserId            bigint,
    CookieId          uuid,
    ClientFingerprint text,
    VisitedOnUtc      timestamp
);

create table OSiteContents
(
    Id                bigserial primary key,
    Status            int not null default 0,
    SiteId            bigint,
    AuthorUserId      bigint,
    Name              text,
    BodyContent       text,
    SiteContentType   int not null default 0,
    LanguageId        bigint,
    OriginalContentId bigint,
    VersionId         bigint,
    VersionType       int not null default 0,
    SortOrder         int not null default 0,
    CreatedOnUtc      timestamp,
    UpdatedOnUtc      timestamp
);

create table OSiteContentVersionAssociations
(
    Id                bigserial primary key,
    Status            int not null default 0,
    ContentId         bigint,
    OriginalContentId bigint,
    LanguageId        bigint,
    VersionType       int not null default 0
);

-- The content categories (entity categories) of a site content.
create table EntityCategories_SiteContent
(
    EntityId         bigint,
    EntityCategoryId bigint
);

-- The navigation item part of an entity category of a site (EntityId).
create table EntityCategories_SiteNavigation
(
    EntityId             bigint,
    EntityCategoryId     bigint,
    SiteContentType      int not null default 0,
    SiteContentId        bigint,
    SitePostCategoryId   bigint,
    SiteMenuId           bigint,
    SiteProductId        bigint,
    IsSiteHomePage       boolean,
    IsPromotionPage      boolean,
    PromotionIdsInString text,
    HideInDisplay        boolean,
    CssClasses           text,
    Html                 text,
    HtmlContent          text,
    FeatureDescription   text,
    FeaturePictureId     bigint
);

-- An entity category in another language: the translation (EntityCategoryId) of the original one.
create table EntityCategories_Language
(
    Status                   int not null default 0,
    EntityCategoryId         bigint,
    OriginalEntityCategoryId bigint,
    LanguageId               bigint
);

create table OSiteThemes
(
    Id              bigserial primary key,
    Status          int not null default 0,
    SiteId          bigint,
    ThemeTemplateId bigint,
    IsActive        boolean,
    PurchasedOnUtc  timestamp
);

create table OSiteThemeTemplates
(
    Id                bigserial primary key,
    Status            int not null default 0,
    Name              text,
    AuthorAccountId   bigint,
    AuthorContactId   bigint,
    PurchasePrice     numeric(18, 4),
    PurchaseCurrencyId bigint,
    SpecificForSiteId bigint,
    CreatedOnUtc      timestamp,
    UpdatedOnUtc      timestamp
);

create table OSiteCartItems
(
    Id                    bigserial primary key,
    Status                int not null default 0,
    CartType              int not null default 0,
    AccountId             bigint,
    SiteId                bigint,
    UserId                bigint,
    CookieId              uuid,
    CartFingerprint       text,
    ProductId             bigint,
    ProductVariantId      bigint,
    Quantity              numeric(18, 4),
    QuantityMeasureUnitId bigint,
    JsonAttributeValues   text
);

create table FileItems
(
    Id                  bigserial primary key,
    Status              int not null default 0,
    AccountId           bigint,
    SiteId              bigint,
    ParentFileId        bigint,
    Name                text,
    FileExtensionName   text,
    FileType            int not null default 0,
    StorageType         int not null default 0,
    DirectAccessPath    text,
    CreatedOnUtc        timestamp,
    LastTimeModifiedUtc timestamp
);

create table FileItems_Site
(
    FileItemId bigint,
    SiteId     bigint
);

create table FileItems_SiteContent
(
    FileItemId     bigint,
    SiteContentId  bigint,
    IsFeatureImage boolean
);

-- The import or export run of a file.
create table FileItems_ImportExport
(
    FileItemId                 bigint,
    IsImport                   boolean,
    SystemDefinedFullClassName text,
    ImportExportConfigJson     text,
    ExecutionResult            int not null default 0,
    StartedOnUtc               timestamp,
    EndedOnUtc                 timestamp,
    LastExecutionLog           text
);

create table FileItems_SalesOrders
(
    FileItemId bigint,
    OrderId    bigint
);

create table FileItems_Quotes
(
    FileItemId bigint,
    QuoteId    bigint
);

create table FileItems_Targets
(
    FileItemId bigint,
    TargetId   bigint
);

create table FileItems_Leads
(
    FileItemId bigint,
    LeadId     bigint
);

create table FileItems_Opportunities
(
    FileItemId    bigint,
    OpportunityId bigint
);

create table FileItems_Campaigns
(
    FileItemId bigint,
    CampaignId bigint
);

create table FileItems_Contacts
(
    FileItemId bigint,
    ContactId  bigint
);

create table FileItems_Customers
(
    FileItemId bigint,
    CustomerId bigint
);
