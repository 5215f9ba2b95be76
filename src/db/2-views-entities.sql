-- Fields, with their name as FieldName too.
create view vw_EntityFields as
select f.*,
       f.Name as FieldName
from EntityFields f;

-- Values with the name and sort order of their field and the name of the field's group.
create view vw_EntityFieldValues as
select v.*,
       f.Name      as EntityFieldName,
       f.SortOrder as EntityFieldSortOrder,
       g.Name      as EntityFieldGroupName
from EntityFieldValues v
         left join EntityFields f on f.Id = v.EntityFieldId
         left join EntityFieldGroups g on g.Id = f.FieldGroupId;

-- The tags of each kind of owner with the name of their tag, which the Tags_* tables do not hold.
create view vw_Tags_Products as
select l.*, t.Name from Tags_Products l join Tags t on t.Id = l.TagId;

create view vw_Tags_Leads as
select l.*, t.Name from Tags_Leads l join Tags t on t.Id = l.TagId;

create view vw_Tags_Targets as
select l.*, t.Name from Tags_Targets l join Tags t on t.Id = l.TagId;

create view vw_Tags_Customers as
select l.*, t.Name from Tags_Customers l join Tags t on t.Id = l.TagId;

create view vw_Tags_Projects as
select l.*, t.Name from Tags_Projects l join Tags t on t.Id = l.TagId;

create view vw_Tags_Tasks as
select l.*, t.Name from Tags_Tasks l join Tags t on t.Id = l.TagId;

create view vw_Tags_SiteContents as
select l.*, t.Name from Tags_SiteContents l join Tags t on t.Id = l.TagId;

create view vw_Tags_SiteProducts as
select l.*, t.Name from Tags_SiteProducts l join Tags t on t.Id = l.TagId;

-- Each category (Id) with each of its ancestors (ParentId), its parent, grandparent and so on;
-- a category without a parent has one row with a null ParentId. A ParentId of 0 means no parent.
create view vw_FlattenedEntityCategoryHierarchy as
with recursive hierarchy (Id, ParentId) as
(
    select c.Id, nullif(c.ParentId, 0)
    from EntityCategories c
    union
    select h.Id, nullif(p.ParentId, 0)
    from hierarchy h
             join EntityCategories p on p.Id = h.ParentId
    where nullif(p.ParentId, 0) is not null
)
select Id, ParentId
from hierarchy;

-- Called after a category moves. vw_FlattenedEntityCategoryHierarchy is computed when read, so there is
-- no stored hierarchy to clean.
create procedure sp_CleanEntityCategoryFlatHierarchy(categoryid bigint)
    language plpgsql as
$$
begin
end
$$;
