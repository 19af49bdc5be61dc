/*
 * Checks that a news.xml placed in the site folder beside config.xml yields items in order,
 * HasLink per item and the link table, and that a missing file gives null.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelbeTo.Core;
using Xunit;

namespace VelbeTo.Tests
{
    public class NewsTests
    {
        [Fact]
        public async Task NewsAndLinksComeFromNextToConfig()
        {
            await using var site = await TestSite.StartAsync();
            File.WriteAllText(Path.Combine(site.SiteDir, "news.xml"),
                "<news><link name=\"discord\" url=\"https://discord.example\"/><link name=\"tiktok\" url=\"\"/>" +
                "<item date=\"01.05.2024\" title=\"Yeni sezon\" link=\"https://portal.example/sezon\">Sezon başladı.</item>" +
                "<item date=\"28.04.2024\" title=\"Bakım\">Sunucular kapalı.</item></news>");

            var items = await News.LoadAsync();

            Assert.Equal(new[] { "Yeni sezon", "Bakım" }, items!.Select(i => i.Title));
            Assert.Equal("Sezon başladı.", items[0].Text);
            Assert.True(items[0].HasLink);
            Assert.False(items[1].HasLink);
            Assert.Equal("https://discord.example", News.Links["discord"]);
            // An empty url is kept as an empty string rather than dropped.
            Assert.Equal("", News.Links["tiktok"]);
        }

        [Fact]
        public async Task FailedLoadGivesNull()
        {
            await using var site = await TestSite.StartAsync();
            // No news.xml was written, so the request fails and LoadAsync returns null.
            Assert.Null(await News.LoadAsync());
        }
    }
}
