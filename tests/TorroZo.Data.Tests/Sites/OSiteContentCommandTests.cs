/*
 * Tests the site content commands on random site ids. The tests cover create, a name_asc listing,
 * a text search, rename, delete, and reads and lists by language. Create sets author 1, the page
 * type and a body made from the name, which the "welcome" search matches.
 */
using Newtonsoft.Json.Linq;
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class OSiteContentCommandTests
{
    private static Task<OSiteContent> Create(long site, string name, long? language = null, long? original = null) =>
        OSiteContentCommand.CreateContentAsync(new OSiteContent
        {
            SiteId = site, AuthorUserId = 1, Name = name, Status = EntityStatus.Active, LanguageId = language,
            OriginalContentId = original, SiteContentType = OSiteContentType.Page, BodyContent = $"Welcome to {name}"
        });

    /// <summary>
    /// Lists up to ten contents of a site sorted by name_asc. Language 0 returns only originals, as
    /// the translation test shows.
    /// </summary>
    private static Task<OSiteContentCollection> List(long site, long language = 0) =>
        OSiteContentCommand.GetContentsAsync(0, 10, site, null, null, 0, null, "name_asc", language);

    [Fact]
    public async Task Contents_are_created_listed_renamed_and_deleted()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var about = await Create(site, "About us");
        var faq = await Create(site, "FAQ");
        Assert.Equal([about.Id, faq.Id], (await List(site)).Select(c => c.Id));
        Assert.Equal([about.Id, faq.Id], (await OSiteContentCommand.GetContentsAsync(0, 10, site, "welcome",
            OSiteContentType.Page, 0, null, "name_asc")).Select(c => c.Id));
        // Creating content pushes a job with the entity's full type name and id onto the Redis job
        // queue list.
        var jobs = (await OeCore.Instance.DataCacheRedis.Database.ListRangeAsync(OeCore.JobQueueKey)).Select(j => JObject.Parse(j));
        Assert.Contains(jobs, j => (string)j["EntityType"] == typeof(OSiteContent).FullName && (long?)j["Id"] == faq.Id);

        about.Name = "Who we are";
        Assert.Equal("Who we are", (await OSiteContentCommand.UpdateContentAsync(about)).Name);
        // After the delete, only the renamed About content is listed.
        Assert.True(await OSiteContentCommand.DeleteContentAsync(faq.Id));
        Assert.Equal(["Who we are"], (await List(site)).Select(c => c.Name));
    }

    [Fact]
    public async Task A_content_without_a_name_is_refused()
    {
        Assert.Null(await Create(Random.Shared.NextInt64(1, long.MaxValue), ""));
    }

    [Fact]
    public async Task A_translation_is_read_in_its_language_and_listed_only_there()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var original = await Create(site, "Delivery");
        var german = await Create(site, "Lieferung", language: 5, original: original.Id);

        // Asking for the original's id in language 5 returns the German row, read past the cache.
        Assert.Equal(german.Id, (await OSiteContentCommand.GetContentAsync(original.Id, 5, skipCache: true)).Id);
        Assert.Equal([original.Id], (await List(site)).Select(c => c.Id));
        Assert.Equal([german.Id], (await List(site, 5)).Select(c => c.Id));
    }
}
