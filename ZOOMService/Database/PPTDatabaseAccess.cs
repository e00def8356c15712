using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ZOOMService.Database
{
    /// <summary>
    /// The slide database at &lt;DataPath&gt;\ZOOMPPT\Data\ZSlideMgr.mdb (SQLite), created with its
    /// schema on first use: decks (PPT), their slides (Slides), the unique slides whose images
    /// slides share (UniqueSlides) and the tags on those (Tags). Paths compare without regard to
    /// case, as on Windows. Each call opens a pooled connection of its own, so the WCF, indexer and
    /// watcher threads can share one instance.
    /// </summary>
    public class PPTDatabaseAccess
    {
        private const string Schema =
            "CREATE TABLE IF NOT EXISTS PPT (PPTId INTEGER PRIMARY KEY AUTOINCREMENT, PPTPath TEXT COLLATE NOCASE, Author TEXT, LastModified INTEGER, SlideCount INTEGER, Dirty INTEGER, Virtual INTEGER DEFAULT 0);" +
            "CREATE TABLE IF NOT EXISTS Slides (SlideUID INTEGER, SlideID INTEGER, SlidePos INTEGER, PPTId INTEGER, Comments TEXT, Notes TEXT, IsParent INTEGER DEFAULT 0);" +
            "CREATE TABLE IF NOT EXISTS UniqueSlides (UID INTEGER PRIMARY KEY, SlideText TEXT, Hash INTEGER, Parent INTEGER, Labeled INTEGER, Dirty INTEGER, PreviousUID INTEGER);" +
            "CREATE TABLE IF NOT EXISTS Tags (UID INTEGER, Tag TEXT);";

        private const string Decks = "SELECT PPTId, SlideCount, PPTPath, Author, LastModified FROM PPT ";

        /// <summary>
        /// True where a path begins with the folder @p0.
        /// </summary>
        private const string UnderFolder = "substr(PPTPath, 1, length(@p0)) COLLATE NOCASE = @p0";

        private static bool schemaCreated = false;

        public PPTDatabaseAccess()
        {
        }

        #region Decks

        public int InsertPPT(string path, string author, DateTime modified, int count, bool dirty)
        {
            return Convert.ToInt32(Scalar("INSERT INTO PPT (PPTPath, Author, LastModified, SlideCount, Dirty) VALUES (@p0, @p1, @p2, @p3, @p4); SELECT last_insert_rowid()",
                path, author, modified.Ticks, count, dirty));
        }

        public void UpdatePPTInfo(string author, DateTime modified, int count, int pptId)
        {
            Execute("UPDATE PPT SET Author = @p0, LastModified = @p1, SlideCount = @p2 WHERE PPTId = @p3", author, modified.Ticks, count, pptId);
        }

        /// <summary>
        /// The deck at path, or null.
        /// </summary>
        public PPTInfo GetPPTFromID(string path)
        {
            ArrayList decks = ReadDecks("WHERE PPTPath = @p0", path);
            return decks.Count > 0 ? (PPTInfo)decks[0] : null;
        }

        /// <summary>
        /// The id of the deck at path, or 0.
        /// </summary>
        public int PPTExists(string path)
        {
            PPTInfo deck = GetPPTFromID(path);
            return deck == null ? 0 : deck.PPTId;
        }

        /// <summary>
        /// The decks under a folder, given with a trailing separator.
        /// </summary>
        public ArrayList GetPPTNamesLike(string folder)
        {
            return ReadDecks("WHERE " + UnderFolder, HostFolder(folder));
        }

        public ArrayList GetDirtyPPTList()
        {
            return ReadDecks("WHERE Dirty = 1");
        }

        public void UpdatePPTDirty(bool dirty, int pptId)
        {
            Execute("UPDATE PPT SET Dirty = @p1 WHERE PPTId = @p0", pptId, dirty);
        }

        /// <summary>
        /// Marks the decks under a folder, given with a trailing separator.
        /// </summary>
        public void UpdatePPTDirty(bool dirty, string folder)
        {
            Execute("UPDATE PPT SET Dirty = @p1 WHERE " + UnderFolder, HostFolder(folder), dirty);
        }

        public void UpdateAllPPTDirty(bool dirty)
        {
            Execute("UPDATE PPT SET Dirty = @p0", dirty);
        }

        /// <summary>
        /// Marks the virtual decks, those that stand for no file of their own.
        /// </summary>
        public void UpdateAllVirtualPPTDirty(bool dirty)
        {
            Execute("UPDATE PPT SET Dirty = @p0 WHERE Virtual = 1", dirty);
        }

        public void UpdatePPTName(int pptId, string path)
        {
            Execute("UPDATE PPT SET PPTPath = @p1 WHERE PPTId = @p0", pptId, path);
        }

        /// <summary>
        /// Moves the decks under the folder oldFolder to the same places under newFolder.
        /// </summary>
        public void UpdatePPTNames(string oldFolder, string newFolder)
        {
            Execute("UPDATE PPT SET PPTPath = @p1 || substr(PPTPath, length(@p0)) WHERE " + UnderFolder,
                oldFolder + Path.DirectorySeparatorChar, newFolder);
        }

        /// <summary>
        /// Forgets the time of the deck at path, or of the decks under the folder at path, so the
        /// next pass images them again.
        /// </summary>
        public void ResetPPTTime(string path)
        {
            Execute("UPDATE PPT SET LastModified = 0 WHERE PPTPath = @p1 OR " + UnderFolder, path.TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, path);
        }

        public void DeletePPTAndSlides(int pptId)
        {
            Execute("DELETE FROM Slides WHERE PPTId = @p0; DELETE FROM PPT WHERE PPTId = @p0", pptId);
        }

        #endregion

        #region Slides

        /// <summary>
        /// Deletes the slides of a deck and adds them to listOfSlides.
        /// </summary>
        public void DeleteSlides(int pptId, ref List<PPTSlide> listOfSlides)
        {
            foreach (object[] row in Rows("SELECT SlideID, SlideUID FROM Slides WHERE PPTId = @p0", pptId))
            {
                listOfSlides.Add(new PPTSlide(Convert.ToInt32(row[0]), Convert.ToInt32(row[1])));
            }
            Execute("DELETE FROM Slides WHERE PPTId = @p0", pptId);
        }

        public void InsertSlide(int uid, int slideId, int slidePos, int pptId, string comments, string notes)
        {
            Execute("INSERT INTO Slides (SlideUID, SlideID, SlidePos, PPTId, Comments, Notes) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                uid, slideId, slidePos, pptId, comments, notes);
        }

        public void UpdateSlideInfo(int uid, int slideId, int slidePos, int pptId, string comments, string notes)
        {
            Execute("UPDATE Slides SET SlideUID = @p0, SlidePos = @p2, Comments = @p4, Notes = @p5 WHERE SlideID = @p1 AND PPTId = @p3",
                uid, slideId, slidePos, pptId, comments, notes);
        }

        /// <summary>
        /// Makes this slide the parent of the slides that show the unique slide uid; the others
        /// have it as their parent.
        /// </summary>
        public void UpdateParentSlideInfo(int uid, int slideId, int pptId)
        {
            Execute("UPDATE Slides SET IsParent = (SlideID = @p1 AND PPTId = @p2) WHERE SlideUID = @p0", uid, slideId, pptId);
        }

        /// <summary>
        /// The unique slide that a slide of a deck shows, or 0.
        /// </summary>
        public int GetSlideUID(int slideId, int pptId)
        {
            return Convert.ToInt32(Scalar("SELECT SlideUID FROM Slides WHERE SlideID = @p0 AND PPTId = @p1", slideId, pptId));
        }

        /// <summary>
        /// How many slides show the unique slide uid, in any deck or only in virtual decks.
        /// </summary>
        public int GetSlideCount(int uid, bool inVirtualPPTs)
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM Slides WHERE SlideUID = @p0 AND (@p1 = 0 OR PPTId IN (SELECT PPTId FROM PPT WHERE Virtual = 1))",
                uid, inVirtualPPTs));
        }

        #endregion

        #region Unique slides

        public int GetMaxCounterValue()
        {
            return Convert.ToInt32(Scalar("SELECT MAX(UID) FROM UniqueSlides"));
        }

        /// <summary>
        /// Adds the unique slide uid, split from parent or made anew (0), and returns the unique
        /// slide that the slide showed before, whose tags the new one takes.
        /// </summary>
        public int InsertUniqueSlide(int uid, string text, int parent, bool labeled, int hash, int previousUid)
        {
            Execute("INSERT INTO UniqueSlides (UID, SlideText, Hash, Parent, Labeled, Dirty, PreviousUID) VALUES (@p0, @p1, @p2, @p3, @p4, 0, @p5)",
                uid, text, hash, parent, labeled, previousUid);
            return previousUid;
        }

        public string GetSlideUIDText(int uid)
        {
            return Convert.ToString(Scalar("SELECT SlideText FROM UniqueSlides WHERE UID = @p0", uid));
        }

        public bool IsSlideUIDLabeled(int uid)
        {
            return Convert.ToBoolean(Scalar("SELECT Labeled FROM UniqueSlides WHERE UID = @p0", uid));
        }

        public void UpdateUniqueSlideText(string text, int hash, int uid)
        {
            Execute("UPDATE UniqueSlides SET SlideText = @p0, Hash = @p1 WHERE UID = @p2", text, hash, uid);
        }

        public void UpdateUIDDirty(int uid, bool dirty)
        {
            Execute("UPDATE UniqueSlides SET Dirty = @p1 WHERE UID = @p0", uid, dirty);
        }

        /// <summary>
        /// The unique slides with this text and image hash, as ints.
        /// </summary>
        public ArrayList GetSlideTextMatch(string text, int hash)
        {
            ArrayList uids = new ArrayList();
            foreach (object[] row in Rows("SELECT UID FROM UniqueSlides WHERE SlideText = @p0 AND Hash = @p1 ORDER BY UID", text, hash))
            {
                uids.Add(Convert.ToInt32(row[0]));
            }
            return uids;
        }

        /// <summary>
        /// Gives the unique slide uid the tags of fromUid.
        /// </summary>
        public void AddTagsForUID(int uid, int fromUid)
        {
            Execute("INSERT INTO Tags (UID, Tag) SELECT @p0, Tag FROM Tags WHERE UID = @p1 AND UID <> @p0", uid, fromUid);
        }

        #endregion

        /// <summary>
        /// Closes the pooled connections.
        /// </summary>
        public void Close()
        {
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// A folder given with a trailing backslash ends in this host's separator instead.
        /// </summary>
        private static string HostFolder(string folder)
        {
            return folder.EndsWith(@"\") ? folder.Substring(0, folder.Length - 1) + Path.DirectorySeparatorChar : folder;
        }

        private static SqliteConnection Open()
        {
            string path = (ZOOMService.Server.Go._currentDir + @"\Data\ZSlideMgr.mdb").Replace('\\', Path.DirectorySeparatorChar);
            if (!schemaCreated)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
            connection.Open();
            if (!schemaCreated)
            {
                using (SqliteCommand command = new SqliteCommand(Schema, connection))
                {
                    command.ExecuteNonQuery();
                }
                schemaCreated = true;
            }
            return connection;
        }

        /// <summary>
        /// A command with the values as parameters @p0, @p1, ...
        /// </summary>
        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        private static void Execute(string sql, params object[] values)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = Command(connection, sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first value of the first row; null where there is none, which converts to 0.
        /// </summary>
        private static object Scalar(string sql, params object[] values)
        {
            List<object[]> rows = Rows(sql, values);
            return rows.Count > 0 && !(rows[0][0] is DBNull) ? rows[0][0] : null;
        }

        private static List<object[]> Rows(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = Command(connection, sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// The decks that the where clause selects, as PPTInfo.
        /// </summary>
        private static ArrayList ReadDecks(string where, params object[] values)
        {
            ArrayList decks = new ArrayList();
            foreach (object[] row in Rows(Decks + where, values))
            {
                decks.Add(new PPTInfo(Convert.ToInt32(row[0]), Convert.ToInt32(row[1]), (string)row[2], Convert.ToString(row[3]), new DateTime(Convert.ToInt64(row[4]))));
            }
            return decks;
        }
    }
}
