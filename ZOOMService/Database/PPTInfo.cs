/*
 * Holds one row of the PPT table as PPTDatabaseAccess.ReadDecks reads it; the private setters fix
 * every value at construction.
 */
using System;

namespace ZOOMService.Database
{
    /// <summary>
    /// A deck row.
    /// </summary>
    public class PPTInfo
    {
        public PPTInfo(int pptId, int slideCount, string pptPath, string author, DateTime lastModified)
        {
            PPTId = pptId;
            SlideCount = slideCount;
            PPTPath = pptPath;
            Author = author;
            // lastModified is built from the stored tick count, so a deck whose time ResetPPTTime
            // set to 0 reads back as DateTime.MinValue.
            LastModified = lastModified;
        }

        public int PPTId { get; private set; }
        public int SlideCount { get; private set; }
        public string PPTPath { get; private set; }
        public string Author { get; private set; }
        public DateTime LastModified { get; private set; }
    }
}
