/*
 * Tests ServerConfig's merging and caching through MergeConfig, a subclass that keeps the merged
 * XmlDocument instead of parsing it. Each test instance writes files to its own temp folder and
 * uses that folder as the cache key, so cached configs are not shared between tests.
 * GetServerConfig caches the built object under the key and drops it when a listed file changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Xml;
using Aras.Web.Configuration;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Overrides ParseXmlConfig to capture the merged document, and exposes the path list read from
    /// the basic file.
    /// </summary>
    public class MergeConfig : ServerConfig
    {
        public XmlDocument Merged;

        MergeConfig(string basic, string config) : base(basic, config) { }

        public IList<string> Files => ConfigFilePathList;

        /// <summary>
        /// The factory receives the extra arguments as an object array, so basic and config arrive
        /// as p[0] and p[1]; a cached entry for the key is returned without building a new one.
        /// </summary>
        public static MergeConfig Get(string key, string basic, string config) =>
            (MergeConfig)GetServerConfig(key, p => new MergeConfig((string)p[0], (string)p[1]), basic, config);

        protected override void ParseXmlConfig(XmlDocument xmlConfig) { Merged = xmlConfig; }
    }

    public class ServerConfigTests
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "cfg" + Guid.NewGuid().ToString("N"));

        public ServerConfigTests() { Directory.CreateDirectory(dir); }

        string File(string name, string xml)
        {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, xml);
            return path;
        }

        MergeConfig Get(string basicXml, string configXml)
        {
            string basic = File("basic.xml", basicXml);
            // A null configXml points at a file that is never written, giving a missing config
            // file.
            string config = configXml == null ? Path.Combine(dir, "none.xml") : File("config.xml", configXml);
            return MergeConfig.Get(dir, basic, config);
        }

        /// <summary>
        /// Builds ConfigFilePath elements holding absolute paths inside the test folder.
        /// </summary>
        string Paths(params string[] names) => string.Join("", Array.ConvertAll(names, n => "<ConfigFilePath value='" + Path.Combine(dir, n) + "'/>"));

        [Fact]
        public void MergesListedFilesThroughGetServerConfig()
        {
            // Matched elements (operating_parameter by key, DB-Connection by id, Mail) are removed
            // from the base, and the listed file's versions are appended in order, so k1 ends
            // after k2. Vault is new and appended. Elements without a key or id are dropped, and
            // missing.xml is skipped.
            File("a.xml", "<Innovator><operating_parameter key='k1' value='new'/><operating_parameter value='nokey'/>" +
                "<DB-Connection id='db' server='s2'/><DB-Connection server='noid'/><Mail host='m2'/><Vault url='v'/></Innovator>");
            var config = Get("<Config>" + Paths("missing.xml", "a.xml") + "</Config>",
                "<Innovator><operating_parameter key='k1' value='old'/><operating_parameter key='k2' value='kept'/>" +
                "<DB-Connection id='db' server='s1'/><Mail host='m1'/></Innovator>");
            Assert.Equal("<Innovator><operating_parameter key=\"k2\" value=\"kept\" /><operating_parameter key=\"k1\" value=\"new\" />" +
                "<DB-Connection id=\"db\" server=\"s2\" /><Mail host=\"m2\" /><Vault url=\"v\" /></Innovator>", config.Merged.OuterXml);
            // The same key returns the cached instance even with null paths.
            Assert.Same(config, MergeConfig.Get(dir, null, null));
        }

        [Fact]
        public void BasicFileListsEachNonEmptyPathOnce()
        {
            // Duplicates and empty or valueless entries are skipped, and the count has one more
            // entry than the distinct listed paths: a.xml and b.xml give 3.
            Assert.Equal(3, Get("<Config>" + Paths("a.xml", "b.xml", "a.xml") + "<ConfigFilePath value=''/><ConfigFilePath/></Config>", null).Files.Count);
            // Removing the cache entry forces the next Get to build from the new basic file, whose
            // root is itself a ConfigFilePath.
            HttpRuntime.Cache.Remove(dir);
            Assert.Equal(2, Get(Paths("a.xml"), null).Files.Count);
        }

        [Fact]
        public void MissingFirstFileLeavesTheBaseToTheNextOne()
        {
            File("a.xml", "<Other><x/></Other>");
            // With the config file missing, the first listed file becomes the base as is, whatever
            // its root name.
            Assert.Equal("<Other><x /></Other>", Get("<Config>" + Paths("a.xml") + "</Config>", null).Merged.OuterXml);
        }

        [Fact]
        public void TwoExistingMatchesAreBothKept()
        {
            File("a.xml", "<Innovator><Mail host='m3'/></Innovator>");
            // With two Mail elements in the base, neither is replaced and the listed Mail is not
            // added.
            var config = Get("<Config>" + Paths("a.xml") + "</Config>", "<Innovator><Mail host='m1'/><Mail host='m2'/></Innovator>");
            Assert.Equal("<Innovator><Mail host=\"m1\" /><Mail host=\"m2\" /></Innovator>", config.Merged.OuterXml);
        }

        [Fact]
        public void FileChangeDropsTheCacheEntryAndTrackObjectsAreCleared()
        {
            string listed = File("a.xml", "<Innovator/>");
            // A track object under the key's trackObjectName_ entry is removed when the config is
            // built.
            HttpRuntime.Cache.Insert("trackObjectName_" + dir, new object());
            var config = Get("<Config>" + Paths("a.xml") + "</Config>", "<Innovator/>");
            Assert.Null(HttpRuntime.Cache.Get("trackObjectName_" + dir));
            // Waits over a second before rewriting the listed file, then polls for up to about
            // five seconds for the cached entry to drop, after which Get builds a new instance.
            Thread.Sleep(1100);
            System.IO.File.WriteAllText(listed, "<Innovator><Vault/></Innovator>");
            for (int i = 0; i < 50 && HttpRuntime.Cache.Get(dir) != null; i++) Thread.Sleep(100);
            Assert.NotSame(config, MergeConfig.Get(dir, Path.Combine(dir, "basic.xml"), Path.Combine(dir, "config.xml")));
        }
    }
}
