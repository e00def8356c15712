/*
 * Drives the service that ServiceFixture runs in this process. Commands go through the WCF
 * channel, and results are read from the database, the image files and the lines the desktop
 * program's endpoints record. All tests share one fixture through the "service" collection, so the
 * database, the configured folders and DesktopProgram.Told carry over between tests, and each test
 * uses its own folder or deck names. Background work is awaited by polling with Host.Until.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZOOMService.Database;
using ZOOMService.Server;
using ZOOMService.Server.Indexer;
using ZOOMService.Server.SlideImaging;

namespace ZOOM.Tests
{
    /// <summary>
    /// The service's commands, indexing and watching, through the WCF host and the indexer thread
    /// that the fixture starts as Go does. Each test works in folders of its own.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;
        private readonly PPTDatabaseAccess database;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
            database = service.Database;
        }

        private string Folder(string name)
        {
            string folder = Path.Combine(service.Roaming, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Waits until the deck at path is imaged with this many slides and the desktop program is
        /// told, and a moment more for the queue to let go of it.
        /// </summary>
        private PPTInfo Indexed(string path, int slides = 1)
        {
            // A deck counts as indexed once its row exists and the desktop program has been told
            // "Add" with path, id and slide count; the row is read again inside the check because
            // the id is known only after it exists.
            Assert.True(Host.Until(() => service.DeckAt(path) != null && Told("Add " + path + " " + service.DeckAt(path).PPTId + " " + slides)), path + " is not indexed");
            Thread.Sleep(200);
            return service.DeckAt(path);
        }

        private void Removed(string path)
        {
            Assert.True(Host.Until(() => service.DeckAt(path) == null), path + " is not removed");
        }

        private string Image(int uid)
        {
            // The test expects each unique slide's image in the configured image folder under
            // Go._currentDir, named by uid with a backslash separator and a ".Png" extension.
            return Path.GetFullPath(Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + uid + ".Png");
        }

        private int Uid(PPTInfo deck, int slide)
        {
            // Deck.Write numbers slides from 256, so slide index 0 is id 256; the tests expect 0
            // back when no such slide is stored.
            return database.GetSlideUID(256 + slide, deck.PPTId);
        }

        private static bool Told(string line)
        {
            return DesktopProgram.Told.Contains(line);
        }

        private static int TimesTold(string line)
        {
            return DesktopProgram.Told.Count(told => told == line);
        }

        [Fact]
        public void AddIndexesTheFolderSharesRepeatedSlidesAndWatchesIt()
        {
            string folder = Folder("added");
            // "Shared text" is also slide 1 of first.pptx in the watched folder, so this deck's
            // first slide should reuse that slide's uid.
            string deck = Deck.Write(Path.Combine(folder, "second.pptx"), "Shared text", "Beta");

            service.Server.Add(folder);

            PPTInfo second = Indexed(deck, 2);
            PPTInfo first = service.DeckAt(Path.Combine(service.Watched, "first.pptx"));
            Assert.Equal("Tester", second.Author);
            Assert.Equal(Uid(first, 1), Uid(second, 0));
            Assert.NotEqual(Uid(second, 0), Uid(second, 1));
            Assert.NotEqual(File.ReadAllBytes(Image(Uid(second, 0))), File.ReadAllBytes(Image(Uid(second, 1))));
            Assert.Equal("Shared text ", database.GetSlideUIDText(Uid(second, 0)));
            Assert.Contains("Start", DesktopProgram.Told);
            Assert.Contains(folder, Go.IndexConfiguration.Items);

            // After Add the folder is watched, so a deck written later is indexed with no further
            // command.
            Indexed(Deck.Write(Path.Combine(folder, "later.pptx"), "Later"));
        }

        [Fact]
        public void GetStatusReportsStateFoldersFilesAndMessages()
        {
            Assert.True(Host.Until(() => Go.stateOfService == 8));

            // Status fields are joined by '_': state, number of configured folders, files scanned,
            // files failed, then a message.
            string[] status = service.Server.GetStatus().Split('_');

            Assert.Equal(new[] { "8", Go.IndexConfiguration.Items.Count.ToString(), Go.filesScanned.ToString(), Go.filesFailed.ToString() }, status.Take(4));

            // The finally restores echoing, which ServiceFixture.Log reads, even when the
            // assertion fails.
            ZOOMService.Server.Logging.Log.EchoEnabled = false;
            try
            {
                service.Server.Reindex(Path.Combine(service.Roaming, "nowhere"));
                Assert.EndsWith("_Reindexing a folder in zoom service..", service.Server.GetStatus());
            }
            finally
            {
                ZOOMService.Server.Logging.Log.EchoEnabled = true;
            }
        }

        [Fact]
        public void RenameChangesTheDecksPath()
        {
            string folder = Folder("renamed by command");
            string old = Deck.Write(Path.Combine(folder, "old.pptx"), "Rename me");
            service.Server.Add(folder);
            PPTInfo deck = Indexed(old);
            string renamed = Path.Combine(folder, "new.pptx");

            // Only the stored path changes; the file stays as old.pptx and the deck keeps its id.
            service.Server.Rename(deck.PPTId, renamed);

            Assert.Equal(deck.PPTId, service.DeckAt(renamed).PPTId);
        }

        [Fact]
        public void ReindexImagesAFolderAndASingleDeckAgain()
        {
            string folder = Folder("reindexed");
            string one = Deck.Write(Path.Combine(folder, "one.pptx"), "Reindex one");
            string two = Deck.Write(Path.Combine(folder, "two.pptx"), "Reindex two");
            service.Server.Add(folder);
            // The Add lines of the first indexing are kept, so a reindex shows as the same line
            // told a second time.
            string imagedOne = "Add " + one + " " + Indexed(one).PPTId + " 1", imagedTwo = "Add " + two + " " + Indexed(two).PPTId + " 1";

            service.Server.Reindex(folder);

            Assert.True(Host.Until(() => TimesTold(imagedOne) == 2 && TimesTold(imagedTwo) == 2));

            // A single deck path is reindexed too; only two.pptx is expected to be told a third
            // time.
            service.Server.Reindex(two);

            Assert.True(Host.Until(() => TimesTold(imagedTwo) == 3));
        }

        [Fact]
        public void RemoveDeletesTheFoldersDecksAndSlides()
        {
            string folder = Folder("removed");
            string path = Deck.Write(Path.Combine(folder, "gone.pptx"), "Removed one", "Removed two");
            service.Server.Add(folder);
            PPTInfo deck = Indexed(path, 2);

            service.Server.Remove(folder);

            // Checked without polling: Remove is expected to have deleted the rows by the time the
            // call returns.
            Assert.Null(service.DeckAt(deck.PPTPath));
            Assert.Equal(0, Uid(deck, 0));
            Assert.DoesNotContain(folder, Go.IndexConfiguration.Items);
        }

        [Fact]
        public void SuspendStopsTheWatchersAndResumeStartsThemAgain()
        {
            service.Server.Suspend();
            string unseen = Deck.Write(Path.Combine(service.Watched, "while suspended.pptx"), "Unseen");
            // The pause gives a running watcher time to react; the deck must stay unindexed even
            // after Resume, so resuming does not rescan what changed while suspended.
            Thread.Sleep(2500);
            Assert.Null(service.DeckAt(unseen));

            service.Server.Resume();

            Indexed(Deck.Write(Path.Combine(service.Watched, "after resume.pptx"), "Seen"));
            Assert.Null(service.DeckAt(unseen));
        }

        [Fact]
        public void AddOfAMissingFolderRecordsItAndKeepsItsDecks()
        {
            string missing = Path.Combine(service.Roaming, "missing");
            // The deck is inserted with its last argument true, and the test expects it to be
            // absent from GetDirtyPPTList once its folder is added.
            int deck = database.InsertPPT(Path.Combine(missing, "away.pptx"), "", DateTime.Now, 1, true);

            service.Server.Add(missing);

            Assert.Contains(missing, Go.IndexConfiguration.Items);
            Assert.DoesNotContain(deck, database.GetDirtyPPTList().Cast<PPTInfo>().Select(d => d.PPTId));
        }

        [Fact]
        public void AChangedDeckIsImagedAgain()
        {
            string path = Deck.Write(Path.Combine(service.Watched, "changing.pptx"), "Before the change");
            PPTInfo before = Indexed(path);

            Deck.Write(path, "After the change", "And one more");
            // The write time is set one minute past the stored LastModified, so the rewrite counts
            // as newer even when both writes fall in the same timestamp.
            File.SetLastWriteTimeUtc(path, before.LastModified.AddMinutes(1));

            PPTInfo after = Indexed(path, 2);
            Assert.Equal(before.PPTId, after.PPTId);
            Assert.Equal("After the change ", database.GetSlideUIDText(Uid(after, 0)));
        }

        [Fact]
        public void ADeletedDeckAndADeletedFolderAreRemoved()
        {
            string folder = Path.Combine(service.Watched, "doomed");
            PPTInfo inFolder = Indexed(Deck.Write(Path.Combine(folder, "inside.pptx"), "Doomed inside"));
            PPTInfo deck = Indexed(Deck.Write(Path.Combine(service.Watched, "doomed.pptx"), "Doomed"));

            File.Delete(deck.PPTPath);
            Directory.Delete(folder, true);

            Removed(deck.PPTPath);
            Removed(inFolder.PPTPath);
            Assert.True(Host.Until(() => Told("Del " + deck.PPTPath + " " + deck.PPTId)));
        }

        [Fact]
        public void ARenamedDeckAndARenamedFolderAreRenamed()
        {
            string folder = Path.Combine(service.Watched, "old name");
            PPTInfo inFolder = Indexed(Deck.Write(Path.Combine(folder, "inside.pptx"), "Moving inside"));
            PPTInfo deck = Indexed(Deck.Write(Path.Combine(service.Watched, "old.pptx"), "Moving"));

            File.Move(deck.PPTPath, Path.Combine(service.Watched, "new.pptx"));
            Directory.Move(folder, Path.Combine(service.Watched, "new name"));

            // A renamed deck is expected as a new deck at the new path with the old one removed,
            // while a renamed folder keeps its deck's id.
            Indexed(Path.Combine(service.Watched, "new.pptx"));
            Removed(deck.PPTPath);
            Assert.True(Host.Until(() => service.DeckAt(Path.Combine(service.Watched, "new name", "inside.pptx")) != null));
            Assert.Equal(inFolder.PPTId, service.DeckAt(Path.Combine(service.Watched, "new name", "inside.pptx")).PPTId);
        }

        [Fact]
        public void ARenameByCaseOnlyKeepsTheDeck()
        {
            string folder = Folder("cases");
            string lower = Deck.Write(Path.Combine(folder, "case.pptx"), "Case");
            // Queued directly with true, like the head item in the queue test, because this folder
            // is not watched.
            IndexerQueue.Add(lower, true);
            PPTInfo deck = Indexed(lower);
            string upper = Path.Combine(folder, "CASE.pptx");
            File.Move(lower, upper);

            // Called directly, so the lines and rows are checked at once; the search pattern ends
            // in a backslash, and exactly one deck must match, with the new case and the old id.
            IndexerQueue.Rename(lower, upper);

            Assert.True(Told("Rename " + lower + " " + upper));
            PPTInfo renamed = database.GetPPTNamesLike(folder + @"\").Cast<PPTInfo>().Single();
            Assert.Equal(upper, renamed.PPTPath);
            Assert.Equal(deck.PPTId, renamed.PPTId);
        }

        [Fact]
        public void TheFirstPassRemovesDecksDeletedWhileTheServiceWasDown()
        {
            // The fixture stored two decks before start: one under the watched folder with no
            // file, which the first pass should remove, and one under a folder that is gone, which
            // should be kept.
            Assert.True(Host.Until(() => Go.stateOfService == 8));

            Assert.Null(service.DeckAt(service.DeletedWhileDown));
            Assert.NotNull(service.DeckAt(Path.Combine(service.Gone, "kept.pptx")));
        }

        [Fact]
        public void AFileThatCannotBeReadIsStoredWithTheFileErrorSlide()
        {
            string folder = Folder("unreadable");
            // A .ppt holding plain text and a .pptx that is no zip package should both be stored,
            // each with one slide at id 0 whose text is "PPT Failed" and which has an image.
            File.WriteAllText(Path.Combine(folder, "old.ppt"), "not a deck");
            File.WriteAllText(Path.Combine(folder, "broken.pptx"), "not a package");

            service.Server.Add(folder);

            foreach (string name in new[] { "old.ppt", "broken.pptx" })
            {
                PPTInfo deck = Indexed(Path.Combine(folder, name));
                int uid = database.GetSlideUID(0, deck.PPTId);
                Assert.Equal("PPT Failed", database.GetSlideUIDText(uid));
                Assert.True(File.Exists(Image(uid)));
            }
            Assert.Contains("_FAIL to PPTImage Thumbnail_", service.Server.GetStatus());
        }

        [Fact]
        public void NoDesktopProgramListeningIsNoError()
        {
            service.CloseDesktopProgram();
            try
            {
                string folder = Folder("unheard");
                service.Server.Add(folder);
                string path = Deck.Write(Path.Combine(folder, "unheard.pptx"), "Nobody listens");
                // With the endpoints on 8000 and 8002 closed, nothing can be told, so indexing is
                // judged by the deck's first slide having a uid.
                Assert.True(Host.Until(() => service.DeckAt(path) != null && Uid(service.DeckAt(path), 0) != 0));
            }
            finally
            {
                service.OpenDesktopProgram();
            }
        }

        [Fact]
        public void ASharedUniqueSlideWhoseTextChangesGetsANewOne()
        {
            string folder = Folder("split");
            service.Server.Add(folder);
            PPTInfo one = Indexed(Deck.Write(Path.Combine(folder, "one.pptx"), "Split me"));
            PPTInfo two = Indexed(Deck.Write(Path.Combine(folder, "two.pptx"), "Split me"));
            int shared = Uid(one, 0);
            Assert.Equal(shared, Uid(two, 0));
            List<PPTSlide> none = new List<PPTSlide>();

            // Storing slide 256 of deck one again with new text must give it a new uid, while deck
            // two keeps the shared one.
            int uid = new PPTImager().AddUniqueSlideToPPTDB(256, one.PPTId, 1, "", "", "Split off", "FileError.png", ref none);

            Assert.NotEqual(shared, uid);
            Assert.Equal(uid, Uid(one, 0));
            Assert.Equal(shared, Uid(two, 0));
            Assert.Equal("Split off", database.GetSlideUIDText(uid));
            Assert.True(File.Exists(Image(uid)));
        }

        [Fact]
        public void TheQueueTakesItemsAtItsHeadBeforeThoseAtItsTail()
        {
            string folder = Folder("queued");
            string[] decks = new[] { "blocker", "tail 1", "tail 2", "head" }.Select(name => Deck.Write(Path.Combine(folder, name + ".pptx"), name)).ToArray();
            // Being named, this semaphore is one system object with any other semaphore opened
            // under the same name; the test expects indexing to wait while it holds it.
            ZOOMService.semaphore.Semaphore coordinator = new ZOOMService.semaphore.Semaphore("sem_LorvaLin_DBRefersh", 1);
            coordinator.take();
            IndexerQueue.Add(decks[0], false);
            // The pause lets the indexer take the blocker first, so the three later items are
            // queued behind it together.
            Thread.Sleep(1200);
            IndexerQueue.Add(decks[1], false);
            IndexerQueue.Add(decks[2], false);
            IndexerQueue.Add(decks[3], true);
            coordinator.release();

            int[] ids = decks.Select(deck => Indexed(deck).PPTId).ToArray();
            // The head item, added last with true, must get a lower id than both tail items, which
            // keep their order.
            Assert.True(ids[3] < ids[1] && ids[1] < ids[2], string.Join(" ", ids));
        }

        [Fact]
        public void ADeckCreatedUnderAWatchedFolderIsIndexed()
        {
            // Deck.Write creates the sub folder too, so the watcher must see a new folder and the
            // deck inside it.
            Indexed(Deck.Write(Path.Combine(service.Watched, "sub", "created.pptx"), "Created"));
        }
    }
}
