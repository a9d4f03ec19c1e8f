using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Registry = Microsoft.Win32.Registry;
using StructureMap;
using VALMEBEX.Update.Common;
using VALMEBEX.Update.Common.Framework;
using VALMEBEX.Update.Shared;
using VALMEBEX.Update.Shared.Framework.I18N;
using VALMEBEX.Update.Shared.Utilities;
using Xunit;

namespace VALMEBEX.Update.Tests
{
    public class SharedLibraryTests
    {
        /// <summary>
        /// Keys are defined in the static constructor, so they are defined once per process;
        /// defining a key again throws ArgumentException.
        /// </summary>
        private class Texts : I18NPropertiesBase
        {
            public const string Plain = "Tests.Plain";
            public const string Copy = "Tests.Copy";
            public const string Gap = "Tests.Gap";

            static Texts()
            {
                Define(Plain, "Plain text");
                Define(Copy, "Copy {0} to {1}");
                // Index 1 is skipped here: translate mode stops at the first missing index, so
                // only "[{0}]" follows the key.
                Define(Gap, "{0} {2}");
            }

            public static void DefinePlainAgain()
            {
                Define(Plain, "Again");
            }
        }

        private static IContainer NewContainer()
        {
            return new Container(registry =>
            {
                registry.AddRegistry<CommonRegistry>();
                registry.AddRegistry<SharedRegistry>();
            });
        }

        [Fact]
        public void Translate_GivesTheDefault_AndInTranslateModeTheKeyWithItsPlaceholders()
        {
            var texts = new Texts();
            Assert.Equal("Copy {0} to {1}", texts.Translate(Texts.Copy));
            // From here the key is returned with one bracketed placeholder per index in its
            // default text.
            texts.ForceTranslateModeForUnitTestPurposes();
            Assert.Equal("Tests.Copy [{0}] [{1}]", texts.Translate(Texts.Copy));
            Assert.Equal("Tests.Gap [{0}]", texts.Translate(Texts.Gap));
        }

        [Fact]
        public void Translate_FollowsTheTranslateModeRegistrySetting()
        {
            const string Key = @"HKEY_CURRENT_USER\Software\VALMEBEX\Update";
            // TranslateMode 1 under this current-user key puts a new Texts instance in translate
            // mode; deleting the key tree restores default text for instances made afterwards.
            Registry.SetValue(Key, "TranslateMode", 1, RegistryValueKind.DWord);
            try
            {
                Assert.Equal("Tests.Plain", new Texts().Translate(Texts.Plain));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\VALMEBEX");
            }
            Assert.Equal("Plain text", new Texts().Translate(Texts.Plain));
        }

        [Fact]
        public void TranslationExport_ListsTheDefinedKeysSorted_AndDefiningAKeyTwiceThrows()
        {
            // Creating an instance runs the static constructor, so the keys are defined before the
            // document is read.
            new Texts();
            // The export lists keys sorted by id, each with an empty value and its text as
            // default; GetTranslationKeys keeps definition order.
            var strings = I18NPropertiesBase.GetTranslationDocument("no").Root.Elements("string").ToList();
            Assert.Equal(new[] { "Tests.Copy", "Tests.Gap", "Tests.Plain" }, strings.Select(element => element.Element("id").Value));
            Assert.Equal(new[] { "", "Copy {0} to {1}" }, new[] { strings[0].Element("value").Value, strings[0].Element("default").Value });
            Assert.Equal(new[] { "Tests.Plain", "Tests.Copy", "Tests.Gap" }, new Texts().GetTranslationKeys());
            Assert.Throws<ArgumentException>(() => Texts.DefinePlainAgain());
        }

        [Fact]
        public void UserFriendlyDateTime_ShowsOnlyTheTimeForToday()
        {
            var texts = new Texts();
            var clock = NewContainer().GetInstance<IClock>();
            // Nine o'clock today is always within today; three days earlier falls back to the "g"
            // format with the date.
            var today = DateTime.Today.AddHours(9);
            var earlier = today.AddDays(-3);
            Assert.Equal(today.ToString("t"), texts.UserFriendlyDateTime(today, clock));
            Assert.Equal(earlier.ToString("g"), texts.UserFriendlyDateTime(earlier, clock));
        }

        [Fact]
        public void TruncateDirectoryDeleteEmptyDirectories_KeepsExcludedFilesAndBackups_AndRemovesEmptiedFolders()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                foreach (var file in new[] { "a.exe", "b.txt", "keep.cfg", @"sub/c.txt", @"sub/deeper/d.txt", @"OldBackup/e.txt", @"holder/keep.cfg", @"holder/f.txt" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
                    File.WriteAllText(Path.Combine(root, file), file);
                }
                Directory.CreateDirectory(Path.Combine(root, "empty"));
                var utility = NewContainer().GetInstance<IDirectoryUtility>();

                // Returns false here, where excluded files and OldBackup remain; true below once
                // the folder empties completely; false for a folder that does not exist.
                Assert.False(utility.TruncateDirectoryDeleteEmptyDirectories(root, "keep.cfg"));
                // Paths relative to root with '/' separators, in ordinal order, so the comparison
                // does not depend on culture or separator.
                var left = Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(entry => entry.Substring(root.Length + 1).Replace('\\', '/')).OrderBy(entry => entry, StringComparer.Ordinal);
                // keep.cfg is kept in subfolders too, OldBackup keeps its contents, and folders
                // left empty, including "empty", are gone.
                Assert.Equal(new[] { "OldBackup", "OldBackup/e.txt", "holder", "holder/keep.cfg", "keep.cfg" }, left);

                Directory.CreateDirectory(Path.Combine(root, "clean", "empty"));
                File.WriteAllText(Path.Combine(root, "clean", "g.txt"), "g");
                Assert.True(utility.TruncateDirectoryDeleteEmptyDirectories(Path.Combine(root, "clean")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "clean")));
                Assert.False(utility.TruncateDirectoryDeleteEmptyDirectories(Path.Combine(root, "missing")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void Container_GivesOneDirectoryUtility_ThatForwardsToTheCommonUtility()
        {
            var container = NewContainer();
            var utility = container.GetInstance<IDirectoryUtility>();
            // The container hands out the same instance each time.
            Assert.Same(utility, container.GetInstance<IDirectoryUtility>());

            var parent = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                foreach (var name in new[] { "Client1.9.0", "Client1.10.0", "Client1.2.0.5", "Clientx" })
                {
                    Directory.CreateDirectory(Path.Combine(parent, name));
                }
                var latest = utility.GetLatestDirectory(parent, "Client");
                Assert.Equal(new Version(1, 10, 0), latest.Version);
                Assert.Equal(Path.Combine(parent, "Client1.10.0"), latest.DirectoryPath);
            }
            finally
            {
                Directory.Delete(parent, true);
            }
        }
    }
}
