/*
 * Exercises Splitter end to end on real files: each test builds a fresh file tree, runs Split or
 * UnSplit on it, then checks the disk, the plan.xml left in the split folder, and the events
 * raised. xUnit makes a new instance for every test and calls Dispose afterwards, so each test
 * starts from the same three files. Group paths are expected to hold the whole original path under
 * a SplitN folder. Handlers are attached through Record just before the call under test, so
 * earlier calls are not captured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using split;
using Xunit;

namespace split.Tests
{
    /// <summary>
    /// Each test gets its own temporary folder holding unsplit/a.bin (600 bytes) and
    /// unsplit/sub/b.bin and unsplit/sub/c.bin (500 bytes each). With groups of 1000 bytes,
    /// a.bin fills Split1 and the two others fill Split2 exactly, in whatever order the disk
    /// lists them.
    /// </summary>
    public class SplitterTests : IDisposable
    {
        /// <summary>
        /// Passed as the group size in bytes. The oversize test adds a 1001-byte file, one byte
        /// over this limit.
        /// </summary>
        private const long GROUP_SIZE = 1000;

        /// <summary>
        /// A GUID makes the root unique, so concurrent test instances never share files.
        /// </summary>
        private readonly String root = Path.Combine(Path.GetTempPath(), "splitter-" + Guid.NewGuid());
        private readonly String unsplit;
        private readonly String split;
        private readonly String a;
        private readonly String b;
        private readonly String c;

        public SplitterTests()
        {
            unsplit = Path.Combine(root, "unsplit");
            split = Path.Combine(root, "split");
            // Each file gets a different fill byte, so the restore test can tell the contents
            // apart.
            a = WriteFile(Path.Combine(unsplit, "a.bin"), 600, 1);
            b = WriteFile(Path.Combine(unsplit, "sub", "b.bin"), 500, 2);
            c = WriteFile(Path.Combine(unsplit, "sub", "c.bin"), 500, 3);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Parent folders are created first because File.WriteAllBytes does not create them. The
        /// full path is returned so the fields can hold it.
        /// </summary>
        private static String WriteFile(String path, int length, byte fill)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Repeat(fill, length).ToArray());
            return path;
        }

        /// <summary>
        /// Plain concatenation is used because the original path is absolute and Path.Combine would
        /// drop the prefix. For example, group 1 and /tmp/x/unsplit/a.bin give
        /// &lt;split&gt;/Split1/tmp/x/unsplit/a.bin.
        /// </summary>
        private String InGroup(int group, String original)
        {
            return split + "/Split" + group + original;
        }

        /// <summary>
        /// The list fills in the order the events are raised. Only events from calls made after
        /// this one are recorded.
        /// </summary>
        private List<SplitterEventArgs> Record(ISplitter splitter)
        {
            List<SplitterEventArgs> events = new List<SplitterEventArgs>();
            splitter.OnSplitterEvent += delegate(object sender, SplitterEventArgs e) { events.Add(e); };
            return events;
        }

        private XmlDocument LoadPlan()
        {
            XmlDocument plan = new XmlDocument();
            plan.Load(Path.Combine(split, "plan.xml"));
            return plan;
        }

        [Fact]
        public void SplitMovesFilesIntoGroupsAndWritesThePlan()
        {
            Assert.True(new Splitter().Split(unsplit, split, false, GROUP_SIZE, true));

            Assert.True(File.Exists(InGroup(1, a)));
            Assert.True(File.Exists(InGroup(2, b)));
            Assert.True(File.Exists(InGroup(2, c)));
            // Without copy the files are moved, so no original remains.
            Assert.False(File.Exists(a) || File.Exists(b) || File.Exists(c));

            XmlDocument plan = LoadPlan();
            Assert.Equal(1, plan.SelectNodes("/SplitPlan/Split1/File[@success='True']").Count);
            Assert.Equal(2, plan.SelectNodes("/SplitPlan/Split2/File[@success='True']").Count);
            Assert.Equal(InGroup(1, a), plan.SelectSingleNode("/SplitPlan/Split1/File[@unsplitPath='" + a + "']/@splitPath").Value);
        }

        [Fact]
        public void UnSplitPutsEveryFileBackWithItsContent()
        {
            Splitter splitter = new Splitter();
            splitter.Split(unsplit, split, false, GROUP_SIZE, true);

            Assert.True(splitter.UnSplit(unsplit, split, false, true));

            Assert.Equal(Enumerable.Repeat((byte)1, 600), File.ReadAllBytes(a));
            Assert.Equal(Enumerable.Repeat((byte)2, 500), File.ReadAllBytes(b));
            Assert.Equal(Enumerable.Repeat((byte)3, 500), File.ReadAllBytes(c));
            Assert.False(File.Exists(InGroup(1, a)));
        }

        [Fact]
        public void BothChannelsReportTheJobAndEachFile()
        {
            Splitter splitter = new Splitter();
            List<SplitterEventArgs> events = Record(splitter);
            List<ProgressChangedEventArgs> progress = new List<ProgressChangedEventArgs>();
            splitter.OnProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { progress.Add(e); };

            splitter.Split(unsplit, split, false, GROUP_SIZE, true);

            // The sequence is one OnSplit, one move event per file and a final OnJobCompleted.
            // events[1] is a.bin because a folder's own files are listed before its subfolders.
            Assert.Equal(new[] { SplitterEventType.OnSplit, SplitterEventType.OnFileSuccessfullyMoved, SplitterEventType.OnFileSuccessfullyMoved, SplitterEventType.OnFileSuccessfullyMoved, SplitterEventType.OnJobCompleted }, events.Select(e => e.EventType));
            SplitterEventArgs first = events[1];
            Assert.Equal(a, first.From);
            Assert.Equal(InGroup(1, a), first.To);
            Assert.True(first.Successful);
            // Progress reports carry the same event arguments in UserState, in the same order as
            // OnSplitterEvent.
            Assert.Equal(events, progress.Select(p => (SplitterEventArgs)p.UserState));
        }

        [Fact]
        public void SplitSizeMBConvertsWholeMegabytes()
        {
            Splitter splitter = new Splitter();
            splitter.SplitSizeMB = 3;
            // 3 × 1024 × 1024 = 3145728.
            Assert.Equal(3145728, splitter.SplitSizeBytes);

            splitter.SplitSizeBytes = 1572864;
            // 1572864 bytes is 1.5 MB, read back as 1, so the fraction is dropped.
            Assert.Equal(1, splitter.SplitSizeMB);
        }

        [Fact]
        public void FilesListsAFoldersOwnFilesBeforeItsSubfolders()
        {
            Splitter splitter = new Splitter();
            splitter.UnsplitFolder = unsplit;

            List<String> files = splitter.Files.Select(f => f.FullName).ToList();

            Assert.Equal(a, files[0]);
            // The order within sub depends on the disk listing, so those two are sorted before
            // comparing.
            Assert.Equal(new[] { b, c }, files.Skip(1).OrderBy(f => f));
        }

        [Fact]
        public void CopyLeavesTheOriginalsInPlace()
        {
            Splitter splitter = new Splitter();
            List<SplitterEventArgs> events = Record(splitter);

            Assert.True(splitter.Split(unsplit, split, true, GROUP_SIZE, true));

            Assert.True(File.Exists(a) && File.Exists(InGroup(1, a)));
            Assert.True(File.Exists(c) && File.Exists(InGroup(2, c)));
            Assert.Equal(3, events.Count(e => e.EventType == SplitterEventType.OnFileSuccessfullyCopied));

            foreach (String f in new[] { a, b, c }) File.Delete(f);
            Assert.True(new Splitter().UnSplit(unsplit, split, true, true));
            Assert.True(File.Exists(a) && File.Exists(InGroup(1, a)));
        }

        /// <summary>
        /// Copying onto targets that already exist fails for every file, both ways.
        /// </summary>
        [Theory]
        [InlineData(false, 3)]
        [InlineData(true, 1)]
        public void FailedFilesAreRecordedAndHaltOnErrorStopsAtTheFirst(bool haltOnError, int failures)
        {
            Splitter splitter = new Splitter();
            // Copying leaves the originals, so UnSplit below copies onto files that exist. The
            // second Split copies onto the group files this call made.
            splitter.Split(unsplit, split, true, GROUP_SIZE, true);
            List<SplitterEventArgs> events = Record(splitter);

            // Without halting all three files fail. With halting the job stops after the first.
            Assert.False(splitter.UnSplit(unsplit, split, true, haltOnError));
            Assert.Equal(failures, events.Count(e => e.EventType == SplitterEventType.OnFileUnsuccessfullyCopied));

            events.Clear();
            Assert.False(splitter.Split(unsplit, split, true, GROUP_SIZE, haltOnError));
            Assert.Equal(failures, events.Count(e => e.EventType == SplitterEventType.OnFileUnsuccessfullyCopied));
            // OnJobCompleted is still raised last when the job halts.
            Assert.Equal(SplitterEventType.OnJobCompleted, events.Last().EventType);

            // The second Split rewrites the plan, so it lists only the files it tried, each marked
            // failed with a cause.
            XmlNodeList recorded = LoadPlan().SelectNodes("//File");
            Assert.Equal(failures, recorded.Count);
            Assert.All(recorded.Cast<XmlElement>(), f => Assert.Equal("False", f.GetAttribute("success")));
            Assert.All(recorded.Cast<XmlElement>(), f => Assert.NotEmpty(f.GetAttribute("cause")));
        }

        [Theory]
        [InlineData(null, "split")]
        [InlineData("unsplit", null)]
        [InlineData("", "split")]
        [InlineData("unsplit", "")]
        public void NullOrEmptyFolderArgumentsAreRefused(String unsplitFolder, String splitFolder)
        {
            Splitter splitter = new Splitter();

            // ThrowsAny accepts ArgumentNullException for null folders as well as
            // ArgumentException for empty ones.
            Assert.ThrowsAny<ArgumentException>(() => splitter.Split(unsplitFolder, splitFolder, false, GROUP_SIZE, true));
            Assert.ThrowsAny<ArgumentException>(() => splitter.UnSplit(unsplitFolder, splitFolder, false, true));
        }

        [Fact]
        public void AnEmptyFolderSplitsIntoAnEmptyPlan()
        {
            Directory.Delete(unsplit, true);
            Directory.CreateDirectory(unsplit);

            Assert.True(new Splitter().Split(unsplit, split, false, GROUP_SIZE, true));

            // The SplitPlan root is written even with no files, but it has no group elements.
            Assert.False(LoadPlan().DocumentElement.HasChildNodes);
        }

        [Fact]
        public void AFileLargerThanAGroupStopsSplitAndThePlanStaysWellFormed()
        {
            // At 1001 bytes this file fits no group. It sits in sub, so a.bin has already gone to
            // Split1 when it is reached.
            WriteFile(Path.Combine(unsplit, "sub", "big.bin"), 1001, 4);

            // The oversize file throws even though haltOnError is false, so it is not treated as a
            // per-file failure.
            Assert.Throws<ApplicationException>(() => new Splitter().Split(unsplit, split, false, GROUP_SIZE, false));

            // The plan written before the throw can still be loaded and keeps the entry for a.bin.
            Assert.Equal(InGroup(1, a), LoadPlan().SelectSingleNode("/SplitPlan/Split1/File/@splitPath").Value);
        }
    }
}
