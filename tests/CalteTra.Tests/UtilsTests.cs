using System.Globalization;
using CalteTra.Model;
using CalteTra.Utils;
using Xunit;

namespace CalteTra.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void StringManage_FirstLettersAndFormats()
        {
            var sm = new StringManage();
            Assert.Equal("BDMAP2", sm.GetFirstLetters("百度 Map-2"));
            Assert.Equal("ZGRM", sm.GetFirstLetters("中国人民"));
            Assert.True(sm.IsMoney("12.50"));
            Assert.False(sm.IsMoney("1.234"));
            Assert.False(sm.IsMoney("-1"));
            Assert.True(sm.IsNumber("-3", true));
            Assert.False(sm.IsNumber("-3", false));
            Assert.True(sm.IsDates("2026-02-28"));
            Assert.False(sm.IsDates("2026-02-30"));
            Assert.True(sm.IsPhone("13800138000"));
            Assert.False(sm.IsPhoneCode("1234"));
            Assert.False(sm.IsValidFolderName("a/b"));
            Assert.False(sm.IsValidFolderName(".."));
        }

        [Fact]
        public void JiaMi_Pwd_IsSaltedUpperMd5()
        {
            var jm = new JiaMi();
            string hash = jm.Pwd("secret");
            Assert.Matches("^[0-9A-F]{32}$", hash);
            Assert.Equal(hash, jm.Pwd("secret"));
            Assert.NotEqual(hash, jm.Pwd("secret2"));
            // plain MD5 of the password, unsalted
            Assert.NotEqual("5EBE2294ECD0E0F08EAB7690D2A6EE69", hash);
        }

        [Fact]
        public void EpisodeNumberParser_ReadsSeasonAndEpisode()
        {
            var sxe = EpisodeNumberParser.Parse("/视频/电视剧/剧名/", "Show.S02E05.mkv", "视频");
            Assert.Equal((2, 5, "auto_sxe"), (sxe.SeasonNumber, sxe.EpisodeNumber, sxe.Source));
            var chinese = EpisodeNumberParser.Parse("/视频/电视剧/剧名/", "剧名 第12集.mp4", "视频");
            Assert.Equal((1, 12, "auto"), (chinese.SeasonNumber, chinese.EpisodeNumber, chinese.Source));
            Assert.Equal(5, EpisodeNumberParser.Parse("/视频/电视剧/剧名/", "05.mp4", "视频").EpisodeNumber);
            Assert.Equal(0, EpisodeNumberParser.Parse("/视频/电影/", "Show.S02E05.mkv", "视频").EpisodeNumber);
            Assert.Equal(0, EpisodeNumberParser.Parse("/视频/电视剧/剧名/", "1080 trailer.mp4", "视频").EpisodeNumber);

            var manual = new FileModel { f_route = "/视频/电视剧/剧名/", f_files_name = "E07.mp4", f_type = "视频", f_episode_number = 3, f_episode_source = "manual" };
            EpisodeNumberParser.Apply(manual);
            Assert.Equal(3, manual.f_episode_number);
            manual.f_episode_source = "auto";
            EpisodeNumberParser.Apply(manual);
            Assert.Equal(7, manual.f_episode_number);
        }

        [Fact]
        public void FileType_And_SizeUtil()
        {
            Assert.Equal("视频", FileType.GetTypeName(" .MP4 "));
            Assert.Equal("视频", FileType.GetTypeName("mkv"));
            Assert.Equal("其它", FileType.GetTypeName(""));
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("1.50 KB", SizeUtil.FormatSize(1536));
                Assert.Equal("1023.00 B", SizeUtil.FormatSize(1023));
                Assert.Equal("1.00 GB", SizeUtil.FormatSize(1L << 30));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void FileMover_RenamesOnClash_Restores_AndRefusesTraversal()
        {
            string root = Path.Combine(Path.GetTempPath(), "mover-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "a"));
            Directory.CreateDirectory(Path.Combine(root, "b"));
            File.WriteAllText(Path.Combine(root, "a", "x.txt"), "moved");
            File.WriteAllText(Path.Combine(root, "b", "x.txt"), "there");
            try
            {
                var mover = new FileMover(root);
                Assert.Throws<InvalidOperationException>(() => mover.GetPhysicalPath("/../outside/"));
                Assert.True(mover.MoveFile("/a/x.txt", "/b/x.txt", out string newName, out string newDir, out string err), err);
                Assert.Equal("/b/", newDir);
                Assert.NotEqual("", newName);
                Assert.Equal("moved", File.ReadAllText(Path.Combine(root, "b", newName)));
                Assert.Equal("there", File.ReadAllText(Path.Combine(root, "b", "x.txt")));
                Assert.True(mover.RestoreFile(newDir + newName, "/a/x.txt", out err), err);
                Assert.Equal("moved", File.ReadAllText(Path.Combine(root, "a", "x.txt")));
                Assert.False(mover.MoveFile("/../x.txt", "/b/y.txt", out _, out _, out err));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ChromiumBookmarkReader_ReadsProfileBookmarks()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Default"));
            File.WriteAllText(Path.Combine(dir, "Default", "Bookmarks"),
                "{\"roots\":{\"bookmark_bar\":{\"type\":\"folder\",\"children\":[{\"type\":\"url\",\"name\":\"Ex\",\"url\":\"https://a.example/\"}]}}}");
            Directory.CreateDirectory(Path.Combine(dir, "Profile 1"));
            File.WriteAllText(Path.Combine(dir, "Profile 1", "Bookmarks"), "{not json");
            try
            {
                var result = new ChromiumBookmarkReader().ScanDirectory(dir, CancellationToken.None);
                var def = Assert.Single(result.Profiles, p => p.DirectoryName == "Default");
                Assert.Equal("https://a.example/", Assert.Single(def.Bookmarks).Url);
                Assert.NotEqual("", Assert.Single(result.Profiles, p => p.DirectoryName == "Profile 1").Error);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
