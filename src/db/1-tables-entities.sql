-- Custom entities, entity fields, field groups and values, entity categories, data forms and tags, with the
-- tables that attach them to other entities (the commands pick these by a suffix, see EntityUtils).
create table CustomEntities
(
    Id               bigserial primary key,
    Status           int not null default 0,
    AccountId        bigint,
    Name             text,
    CustomEntityType int not null default 0,
    CreatedOnUtc     timestamp,
    UpdatedOnUtc     timestamp
);

create table Entities_CustomEntities_SiteThemeTemplate_PageArchive
(
    CustomEntityId bigint,
    OwnerId        bigint
);

create table Entities_CustomEntities_SiteThemeTemplate_Page
(
    CustomEntityId bigint,
    OwnerId        bigint
);

create table Entities_CustomEntities_SiteThemeTemplate_PostArchive
(
    CustomEntityId bigint,
    OwnerId        bigint
);

create table Entities_CustomEntities_SiteThemeTemplate_Post
(
    CustomEntityId bigint,
    OwnerId        bigint
);

create table Entities_CustomEntities_SiteThemeTemplate_ProductArchive
(
    CustomEntityId bigint,
    OwnerId        bigint
);

create table Entities_CustomEntities_SiteThemeTemplate_Product
(
    CustomEntityId bigint,
    OwnerId        bigint
);

create table Entities_CustomEntities_Product_ProductSpecification
(
    CustomEntityId bigint,
    OwnerId        bigint
);

create table EntityFields
(
    Id                bigserial primary key,
    Status            int not null default 0,
    AccountId         bigint,
    Name              text,
    Alias             text,
    FieldEntityType   int not null default 0,
    FieldType         int not null default 0,
    FieldGroupId      bigint,
    FieldGroupName    text,
    IsMandatory       boolean,
    SortOrder         int,
    CustomEntityId    bigint,
    CustomEntityType  int not null default 0,
    ClonedFromFieldId bigint,
    CreatedOnUtc      timestamp,
    UpdatedOnUtc      timestamp
);

-- Site-settings fields and groups belong to no account: stored as NULL, as the lists read them ("accountId is
-- null"), where the commands write 0.
create trigger EntityFields_NoAccountAsNull
    before insert or update
    on EntityFields
    for each row
execute function ZeroAsNull('AccountId');

create table EntityFields_SiteThemeTemplate
(
    EntityId      bigint,
    EntityFieldId bigint
);

create table EntityFields_CustomEntity
(
    EntityId      bigint,
    EntityFieldId bigint
);

create table EntityFieldGroups
(
    Id                bigserial primary key,
    Status            int not null default 0,
    AccountId         bigint,
    Name              text,
    EntityType        int not null default 0,
    CustomEntityId    bigint,
    CustomEntityType  int not null default 0,
    SortOrder         int,
    ClonedFromGroupId bigint
);

create trigger EntityFieldGroups_NoAccountAsNull
    before insert or update
    on EntityFieldGroups
    for each row
execute function ZeroAsNull('AccountId');

create table EntityFieldGroups_SiteThemeTemplate
(
    EntityId           bigint,
    EntityFieldGroupId bigint
);

create table EntityFieldGroups_CustomEntity
(
    EntityId           bigint,
    EntityFieldGroupId bigint
);

create table EntityFieldValues
(
    Id                     bigserial primary key,
    Status                 int not null default 0,
    EntityFieldId          bigint,
    EntityFieldType        int not null default 0,
    EntityType             int not null default 0,
    CustomEntityId         bigint,
    CustomEntityType       int not null default 0,
    IsFieldDefinitionValue boolean default false,
    ClonedFromValueId      bigint
);

-- The theme settings values of a theme template (EntityId) in a theme (SiteThemeId).
create table EntityFieldValues_SiteThemeTemplate
(
    EntityId           bigint,
    EntityFieldValueId bigint,
    SiteThemeId        bigint
);

create table EntityFieldValues_SiteSetting
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityFieldValues_SiteContent
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityFieldValues_SitePageCategory
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityFieldValues_SitePostCategory
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityFieldValues_SiteProductCategory
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityFieldValues_SiteProduct
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityFieldValues_CustomEntity
(
    EntityId           bigint,
    EntityFieldValueId bigint
);

create table EntityCategories
(
    Id         bigserial primary key,
    Status     int not null default 0,
    AccountId  bigint,
    Name       text,
    EntityType int not null default 0,
    ParentId   bigint,
    SortOrder  int,
    HasChild   boolean
);

create table EntityCategories_SitePostCategory
(
    EntityId         bigint,
    EntityCategoryId bigint
);

create table EntityCategories_SiteThemeTemplate
(
    EntityId         bigint,
    EntityCategoryId bigint
);

create table EntityCategories_Contact
(
    EntityId         bigint,
    EntityCategoryId bigint
);

create table EntityCategories_CustomEntity
(
    EntityId         bigint,
    EntityCategoryId bigint
);

create table EntityCategories_LeadSource
(
    EntityId         bigint,
    EntityCategoryId bigint
);

create table DataForms
(
    Id           bigserial primary key,
    Status       int not null default 0,
    AccountId    bigint,
    Name         text,
    FormIoTemplateConfig text,
    CreatedOnUtc timestamp
);

create table DataFormRecords
(
    Id           bigserial primary key,
    Status       int not null default 0,
    FormId       bigint,
    CreatedOnUtc timestamp
);

-- Tags, and the tags of products, leads, targets, customers, projects, tasks, site contents and site products;
-- a tag gains weight each time it is given again.
create table Tags
(
    Id     bigserial primary key,
    Status int not null default 0,
    Name   text,
    Weight numeric(18,4) default 0
);

create table Tags_Products
(
    TagId     bigint,
    ProductId bigint,
    Weight    numeric(18,4) default 0
);

create table Tags_Leads
(
    TagId  bigint,
    LeadId bigint,
    Weight numeric(18,4) default 0
);

create table Tags_Targets
(
    TagId    bigint,
    TargetId bigint,
    Weight   numeric(18,4) default 0
);

create table Tags_Customers
(
    TagId      bigint,
    CustomerId bigint,
    Weight     numeric(18,4) default 0
);

create table Tags_Projects
(
    TagId     bigint,
    ProjectId bigint,
    Weight    numeric(18,4) default 0
);

create table Tags_Tasks
(
    TagId  bigint,
    TaskId bigint,
    Weight numeric(18,4) default 0
);

create table Tags_SiteContents
(
    TagId         bigint,
    SiteContentId bigint,
    Weight        numeric(18,4) default 0
);

create table Tags_SiteProducts
(
    TagId         bigint,
    SiteProductId bigint,
    Weight        numeric(18,4) default 0
);
