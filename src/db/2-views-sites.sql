-- Sites with the name of their default domain.
create view vw_OSites as
select s.*,
       (select d.RootDomainName from DomainNames d where d.Id = s.DefaultDomainNameId) as DefaultDomainName
from OSites s;

-- Contents with the default language of their site.
create view vw_OSiteContents as
select c.*,
       s.DefaultLanguageId
from OSiteContents c
         left join OSites s on s.Id = c.SiteId;

-- Import and export files with their run.
create view vw_ImportExportFileItems as
select f.*,
       ie.IsImport,
       ie.SystemDefinedFullClassName,
       ie.ImportExportConfigJson,
       ie.ExecutionResult,
       ie.StartedOnUtc,
       ie.EndedOnUtc,
       ie.LastExecutionLog
from FileItems f
         join FileItems_ImportExport ie on ie.FileItemId = f.Id;

-- Navigation items: the entity categories of sites with their EntityCategories_SiteNavigation row (EntityId is
-- the site) and, for a translated item, its language and original category.
create view vw_OSiteNavigationItems as
select ec.*,
       nav.EntityId,
       nav.EntityId                  as SiteId,
       nav.SiteContentType,
       nav.SiteContentId,
       nav.SitePostCategoryId,
       nav.SiteMenuId,
       nav.SiteProductId,
       nav.IsSiteHomePage,
       nav.IsPromotionPage,
       nav.PromotionIdsInString,
       nav.HideInDisplay,
       nav.CssClasses,
       nav.Html,
       nav.HtmlContent,
       nav.FeatureDescription,
       nav.FeaturePictureId,
       lang.LanguageId,
       lang.OriginalEntityCategoryId as OriginalCategoryId
from EntityCategories ec
         join EntityCategories_SiteNavigation nav on nav.EntityCategoryId = ec.Id
         left join EntityCategories_Language lang on lang.EntityCategoryId = ec.Id;

-- Site products are the products with their primary permalink; written through, a new one takes the next
-- product id.
create view OSiteProducts as
select p.*,
       (select r.UrlExpression from OSiteRoutes r where r.ProductId = p.Id order by r.IsPrimary desc nulls last, r.Id limit 1)
           as PermalinkUrlExpression
from Products p;
alter view OSiteProducts alter column Id set default nextval('products_id_seq');
