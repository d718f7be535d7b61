/*
 * Tests ProjectImporter.ImportProjects against real folders under a temporary application data
 * root, building each op ID's Persistent profile with the Write and Definition helpers. The main
 * test checks four things: the target profile is replaced by a copy of the source, known projects
 * get new product IDs in both the index and each definition, unknown projects are dropped, and the
 * source is left unchanged. The error-path tests cover a missing source, an index entry without an
 * id, a missing Reserved folder and an unknown descriptor product ID.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace saved_project_migration.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// All tests share this one folder, so each test uses its own op ID prefix to keep their
        /// profiles apart.
        /// </summary>
        static ImportTests()
        {
            // The importer reads the application data folder once; it must never be the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        }

        [Fact]
        public void ImportProjects_CopiesProfileAndMapsKnownProjects()
        {
            string source = Profile("main-source");
            string target = Profile("main-target");
            Write(Path.Combine(source, "Files", "projects", "index.json"),
                "[{\"id\":\"p1\",\"productId\":1001},{\"id\":\"p2\",\"productId\":1002},{\"id\":\"p3\",\"productId\":9999}]");
            Write(Path.Combine(source, "Files", "projects", "p1.json"), Definition(1001, 1001));
            Write(Path.Combine(source, "Files", "projects", "p2.json"), Definition(1002, 1002));
            Write(Path.Combine(source, "Files", "projects", "p3.json"), Definition(9999, 9999));
            // Reserved content must reach the target, and the stale Old tree must be removed.
            Write(Path.Combine(source, "Reserved", "sub", "r.txt"), "reserved");
            Write(Path.Combine(target, "Old", "deep", "f"), "old");
            // The source is snapshotted before the import so the test can prove the import only
            // reads it.
            var sourceBefore = Snapshot(source);

            var result = ProjectImporter.ImportProjects("main-source", "main-target");

            Assert.Equal(2, result.SuccessfulCount);
            Assert.Equal(1, result.FailedCount);
            var index = JArray.Parse(File.ReadAllText(Path.Combine(target, "Files", "projects", "index.json")));
            // Only p1 and p2 remain, in source order, with 1001 and 1002 mapped to 5001 and 5002;
            // p3 with 9999 is the one failure.
            Assert.Equal(new[] { "p1:5001", "p2:5002" }, index.Select(entry => entry["id"] + ":" + entry["productId"]));
            foreach (var (id, productId) in new[] { ("p1", 5001L), ("p2", 5002L) })
            {
                var definition = JObject.Parse(File.ReadAllText(Path.Combine(target, "Files", "projects", id + ".json")));
                Assert.Equal(productId, (long)definition["productId"]);
                // Both the top-level product ID and the descriptor's copy must be rewritten.
                Assert.Equal(productId, (long)definition["descriptor"]["productId"]);
            }
            Assert.Equal("reserved", File.ReadAllText(Path.Combine(target, "Reserved", "sub", "r.txt")));
            // The target's earlier content is replaced, not merged.
            Assert.False(Directory.Exists(Path.Combine(target, "Old")));
            Assert.Equal(sourceBefore, Snapshot(source));
        }

        #region Error paths
        [Fact]
        public void ImportProjects_MissingSourceProfile_LeavesTargetUntouched()
        {
            // The source profile is never created here.
            Write(Path.Combine(Profile("nosource-target"), "f"), "kept");

            var result = ProjectImporter.ImportProjects("nosource-source", "nosource-target");

            Assert.Equal((0, 0), (result.SuccessfulCount, result.FailedCount));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Profile("nosource-target"), "f")));
        }

        [Fact]
        public void ImportProjects_IndexEntryWithoutId_ImportsNothing()
        {
            // One valid entry does not save the run: a single entry without an id yields zero
            // counts and leaves the target unchanged.
            Write(Path.Combine(Profile("noid-source"), "Files", "projects", "index.json"),
                "[{\"id\":\"p1\",\"productId\":1001},{\"productId\":1002}]");
            Write(Path.Combine(Profile("noid-source"), "Reserved", "r.txt"), "reserved");
            Write(Path.Combine(Profile("noid-target"), "f"), "kept");

            var result = ProjectImporter.ImportProjects("noid-source", "noid-target");

            Assert.Equal((0, 0), (result.SuccessfulCount, result.FailedCount));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Profile("noid-target"), "f")));
        }

        [Fact]
        public void ImportProjects_SourceWithoutReserved_FailsEveryProject()
        {
            // With no Reserved folder, every indexed project counts as failed.
            Write(Path.Combine(Profile("noreserved-source"), "Files", "projects", "index.json"),
                "[{\"id\":\"p1\",\"productId\":1001},{\"id\":\"p2\",\"productId\":1002}]");

            var result = ProjectImporter.ImportProjects("noreserved-source", "noreserved-target");

            Assert.Equal((0, 2), (result.SuccessfulCount, result.FailedCount));
        }

        [Fact]
        public void ImportProjects_UnknownDescriptorProductId_FailsProjectAndKeepsCopy()
        {
            string source = Profile("baddef-source");
            Write(Path.Combine(source, "Files", "projects", "index.json"), "[{\"id\":\"p1\",\"productId\":1001}]");
            // The top-level product ID is known, but the descriptor's is not.
            Write(Path.Combine(source, "Files", "projects", "p1.json"), Definition(1001, 9999));
            Write(Path.Combine(source, "Reserved", "r.txt"), "reserved");

            var result = ProjectImporter.ImportProjects("baddef-source", "baddef-target");

            Assert.Equal((0, 1), (result.SuccessfulCount, result.FailedCount));
            // A failed project is not rolled back: its copied file stays byte-for-byte as in the
            // source.
            Assert.Equal(Definition(1001, 9999), File.ReadAllText(Path.Combine(Profile("baddef-target"), "Files", "projects", "p1.json")));
        }
        #endregion

        private static string Profile(string opId)
        {
            // Profile root is the application data path, then the op ID, then Persistent.
            return Path.Combine(ProjectImporter.PgxAppDataPath, opId, "Persistent");
        }

        private static string Definition(long productId, long descriptorProductId)
        {
            // Tests also compare this text exactly against copied files, so the same call must
            // produce both.
            return new JObject { ["productId"] = productId, ["descriptor"] = new JObject { ["productId"] = descriptorProductId } }.ToString();
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string Snapshot(string dir)
        {
            // Paths are sorted so enumeration order can't affect the comparison, and contents are
            // included so edits are caught.
            return string.Join("\n", Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order()
                .Select(file => file + "=" + File.ReadAllText(file)));
        }
    }
}
