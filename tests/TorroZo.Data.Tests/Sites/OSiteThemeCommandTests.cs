/*
 * Checks theme purchases and activation against the shared test database. Buy creates a theme row
 * linking a site to a template, and the purchased list is read back by site. Activation is then
 * expected to move the active flag from one theme to the next. Random site ids keep these rows
 * apart from other tests in the "db" collection.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class OSiteThemeCommandTests
{
    /// <summary>
    /// Returns whatever CreateThemeAsync returns; the refusal test expects null when the template
    /// id is 0.
    /// </summary>
    private static Task<OSiteTheme> Buy(long site, long template) =>
        OSiteThemeCommand.CreateThemeAsync(new OSiteTheme { SiteId = site, ThemeTemplateId = template });

    [Fact]
    public async Task Themes_are_bought_listed_and_one_activated_at_a_time()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var classic = await Buy(site, 1);
        var modern = await Buy(site, 2);
        Assert.Equal([1L, 2L], (await OSiteThemeCommand.GetPurchasedThemesAsync(site)).Select(t => t.ThemeTemplateId).Order());

        // Activating modern after classic must clear classic's flag, leaving exactly one active
        // theme for the site.
        Assert.True(await OSiteThemeCommand.ActivateThemeAsync(site, classic.Id));
        Assert.True(await OSiteThemeCommand.ActivateThemeAsync(site, modern.Id));
        Assert.False((await OSiteThemeCommand.GetThemeAsync(classic.Id)).IsActive);
        Assert.True((await OSiteThemeCommand.GetThemeAsync(modern.Id)).IsActive);
    }

    [Fact]
    public async Task A_theme_without_a_template_or_of_another_site_is_refused()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        Assert.Null(await Buy(site, 0));
        var theme = await Buy(site, 1);
        // NextInt64's upper bound is exclusive, so site is at most long.MaxValue - 1 and site + 1
        // cannot overflow; activation is refused because the theme belongs to the other site.
        Assert.False(await OSiteThemeCommand.ActivateThemeAsync(site + 1, theme.Id));
    }
}
