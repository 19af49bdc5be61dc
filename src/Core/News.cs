/*
 * Fetches the server's announcement list and link table from news.xml beside the config URL.
 * LoadAsync turns each item element into a NewsItem in document order and replaces the static
 * Links map only after the whole document has parsed. Any failure is logged and yields null, and
 * the earlier links stay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace VelbeTo.Core
{
    /// <summary>Bir duyuru; Notlar görünümü bu özelliklere bağlanır.</summary>
    public sealed class NewsItem
    {
        public string Date { get; set; } = "";
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string Link { get; set; } = "";
        /// <summary>
        /// True exactly when Link is neither null nor empty.
        /// </summary>
        public bool HasLink => !string.IsNullOrEmpty(Link);
    }

    /// <summary>
    /// Duyurular ve sunucunun bağlantıları: config.xml ile aynı klasördeki news.xml,
    /// &lt;news&gt;&lt;link name="discord" url="…"/&gt;&lt;item date="…" title="…" link="…"&gt;metin&lt;/item&gt;&lt;/news&gt;.
    /// </summary>
    public static class News
    {
        /// <summary>Sunucunun bağlantıları; bir yükleme başarılı olana dek boş.</summary>
        public static IReadOnlyDictionary<string, string> Links { get; private set; } = new Dictionary<string, string>();

        /// <summary>Duyurular sunucudaki sırayla; yüklenemezse null.</summary>
        public static async Task<List<NewsItem>?> LoadAsync()
        {
            try
            {
                var url = new Uri(new Uri(Config.EffectiveConfigUrl), "news.xml");
                // One 15-second budget covers both the request and reading the body.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var resp = await Patcher.Http.GetAsync(url, cts.Token);
                resp.EnsureSuccessStatusCode();
                // An empty or malformed document throws here and ends in the catch.
                var root = XDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token)).Root!;

                var items = root.Elements("item").Select(e => new NewsItem
                {
                    Date = (string?)e.Attribute("date") ?? "",
                    Title = (string?)e.Attribute("title") ?? "",
                    Text = e.Value.Trim(),
                    Link = (string?)e.Attribute("link") ?? "",
                }).ToList();
                var links = new Dictionary<string, string>();
                foreach (var e in root.Elements("link"))
                    links[(string?)e.Attribute("name") ?? ""] = (string?)e.Attribute("url") ?? "";
                Links = links;
                return items;
            }
            catch (Exception ex)
            {
                Log.Write("duyurular yuklenemedi: {0}", ex.Message);
                return null;
            }
        }
    }
}
