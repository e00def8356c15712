/*
 * Turns PowerPoint decks into database rows and per-slide PNG images, and removes them again.
 * pptThumbnail drives DoAsposeSave, which opens the deck with Aspose.Slides, records or refreshes
 * the deck row through AddPPTToDB, then for each slide gathers text, comments and notes, renders a
 * thumbnail into the shared temp image with ResizeImage and passes it to AddUniqueSlideToPPTDB.
 * That method either points the slide at an existing unique image found by FindUIDInDB or takes
 * the next counter value and copies the PNG into the images folder. All instances share one static
 * database object, counter and initialization flag, so Init must run before imaging. Deletions go
 * through DeleteFromPPTDB and are reported over the ISeekAFileCB endpoint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Drawing;
using System.IO;

using ZOOMService.Server.Logging;
using ZOOMService.Server.Indexer;
using ZOOMService.SlideImaging;
using ZOOMService.Database;
using System.Runtime.InteropServices;
using ZOOM.Common;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Aspose.Slides;
using Path = System.IO.Path;
using Aspose.Slides.Util;


namespace ZOOMService.Server.SlideImaging
{
    /// <summary>
    /// PowerPoint file indexer 
    /// </summary>
    public class PPTImager
    {
        public static OperatingSystemVersion CurrentOsVersion = OperatingSystemVersion.Current;
        /// <summary>
        /// These paths are built once, when the class is first used, from the roaming application
        /// data folder.
        /// </summary>
        public static string appdatapath1 = (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Recent\AutomaticDestinations\9c7cc110ff56d1bd.automaticDestinations-ms");
        public static string appdatapath2 = (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Recent\AutomaticDestinations\1b4dd67f29cb1962.automaticDestinations-ms");
        /// <summary>
        /// Last unique slide number handed out; Init seeds it, and every new unique slide re-reads
        /// the stored maximum and adds one, so the database maximum, not this field, decides the
        /// next number.
        /// </summary>
        static private int countUID = 0;
        /// <summary>
        /// One database access object shared by every PPTImager; UnInit closes it for all of them.
        /// </summary>
        public static PPTDatabaseAccess dbAccess = new PPTDatabaseAccess();
        public static string appdatapath = (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Windows\Recent\AutomaticDestinations\");
        /// <summary>
        /// Static, so Init does its work once per process however many instances exist; UnInit does
        /// not reset it, so Init after UnInit skips its setup.
        /// </summary>
        private static bool bInitialized = false;

        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// With SendMessage, WM_SYSCOMMAND carrying SC_CLOSE as wParam asks a window to close as if
        /// from its system menu.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_CLOSE = 0xF060;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd,  // handle to destination window
            uint Msg,   // message
            int wParam, // first message parameter
            int lParam  // second message parameter
        );


        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        public static extern bool IsWindowVisible(int hWnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        public static extern int GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        public static extern int GetWindow(int hWnd, int uCmd); 

        public PPTImager()
        {
        }

        /// <summary>
        /// Closes the shared connection, which any other instance still imaging loses as well.
        /// </summary>
        public void UnInit()
        {

            dbAccess.Close();
        }

        public void Init()
        {
            if (bInitialized == false)
            {
                // The images and temp folders are created before the first deck is imaged.
                Directory.CreateDirectory(Go._currentDir + Go.IndexConfiguration.ImagePath);
                Directory.CreateDirectory(GetTempFilePath());
                // Seeds the counter from the highest stored value; GetMaxCounterValue is consulted
                // again before each new unique slide too.
                countUID = dbAccess.GetMaxCounterValue();
                Log.Echo("PPTImager initialized with counter " + countUID);
                bInitialized = true;
            }
        }

        public int AddPPTToDBDummy(string filename, string author, DateTime modified, int count)
        {
            // Inserts a deck row with the given values and returns its new ID; DoAsposeSave calls
            // it with an empty author and zero slides as a placeholder before opening the file.
            return PPTImager.dbAccess.InsertPPT(filename, author, modified, count, false);
        }

        /// <summary>
        /// Returns a PPTInfo built from the arguments, not read back. With a positive pptId the row
        /// gets the new author, date and count (its file name stays as stored) and its slide rows
        /// are deleted, DeleteSlides filling listOfSlides, which AddUniqueSlideToPPTDB later
        /// searches by slide ID. Otherwise a new row is inserted and its ID is written back through
        /// the ref parameter.
        /// </summary>
        public PPTInfo AddPPTToDB(string filename, string author, DateTime modified, int count, ref int pptId, 
            ref List<PPTSlide> listOfSlides)
        {
            if (pptId > 0)
            {
                PPTImager.dbAccess.UpdatePPTInfo(author, modified, count, pptId);
                
                PPTImager.dbAccess.DeleteSlides(pptId, ref listOfSlides);
            }
            else
            {
                pptId = PPTImager.dbAccess.InsertPPT(filename, author, modified, count, false);
            }
            PPTInfo ppt = new PPTInfo(pptId, count, filename, author, modified);
            return ppt;
        }

        /// <summary>
        /// Deletes the deck and its slides first, then tells the ISeekAFileCB endpoint. A failed
        /// call aborts the proxy, since closing a faulted WCF channel throws; every other error is
        /// swallowed by the outer catch, so callers never see an exception from here.
        /// </summary>
        private void DeleteFileFromDB(string FullPathName, int PPTId)
        {
            try
            {
                Log.Echo("########## DeletePPTAndSlides: " + PPTId.ToString());
                PPTImager.dbAccess.DeletePPTAndSlides(PPTId);
 
                SeekAFileCBClient proxy = new SeekAFileCBClient();
                try
                {
                    proxy.DelTVPPTItemViewModel(FullPathName, PPTId);
                    proxy.Close();
                }
                catch (Exception ex)
                {
                    proxy.Abort();
                    Log.Echo("FAIL" + ex.Message + "\n" + ex.StackTrace + "\n" +
                    ((ex.InnerException != null) ? ex.InnerException.Message : ""));
                }
                Log.Echo("########## DELETED from DB: " + FullPathName);
            }
            catch(Exception e)
            {
            }
        }

        /// <summary>
        /// PathLike is a deck path or a folder path: a path with its own row deletes just that
        /// deck, otherwise every deck the folder lookup returns is deleted. The result is true
        /// unless something inside the try throws; PPTExists runs before the try, so its errors
        /// reach the caller.
        /// </summary>
        public bool DeleteFromPPTDB(string PathLike)
        {
            Log.Echo("########## DeleteFromPPTDB: " + PathLike);
            int PPTId = PPTImager.dbAccess.PPTExists(PathLike);
            try{
                if (PPTId > 0)
                {
                    Log.Echo("########## found DeleteFromPPTDB: " + PathLike);
                    DeleteFileFromDB(PathLike, PPTId);
                }
                else
                {
                    // A backslash is appended so the lookup gets the folder followed by its
                    // separator, e.g. C:\Decks becomes C:\Decks\.
                    ArrayList FilesToDelete = PPTImager.dbAccess.GetPPTNamesLike(PathLike + "\\");
                    if(FilesToDelete != null)
                    {
                        foreach (PPTInfo file in FilesToDelete)
                        {
                            DeleteFileFromDB(file.PPTPath, file.PPTId);
                        }
                    }
                }
                return true;
            }
            catch(Exception e)
            {
                Log.Echo("FAIL to delete" + PathLike + "\n" + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Add a unique slide image to the disk store as a PNG file, but only (if it doesn't already exist)
        /// Set the various slides in the database so they are marked with uid.
        /// Set all the slides so they are marked as eithre parents or have a parent.
        /// </summary>
        /// <param name="sid">slide ID</param>
        /// <param name="pid">pres id</param>
        /// <param name="slidePos">position of slide</param>
        /// <param name="textFromSlide">text for this slide</param>
        /// <param name="filename">filename</param>
        public int AddUniqueSlideToPPTDB(int sid, int pid, int slidePos, string SlideComments, string Notes, string textFromSlide, string filename,
            ref List<PPTSlide> listOfSlides)
        {
            // All three strings must be non-null. Double quotes become spaces before anything is
            // stored or compared, so text later compared with stored slide text has had the same
            // replacement.
            textFromSlide = textFromSlide.Replace('\"', ' ');
            SlideComments = SlideComments.Replace('\"', ' ');
            Notes = Notes.Replace('\"', ' ');

            IntPtr p = IntPtr.Zero;
            // Hashes the image at filename and fills p with the value CompareHashes takes for
            // image comparisons; hashValue is stored with new unique slides and passed to the
            // text-and-hash search.
            int hashValue = CompareClass.GetHash(filename, ref p);

            // This method checks if the uniqueID already exists in the database and the image is the same as the one on the disk
            // if else returns 0
            int uid = PPTImager.dbAccess.GetSlideUID(sid, pid);
            Log.Echo("This UID is for : " + sid.ToString() + " " + pid.ToString() + " Original: " + uid.ToString() + "\n");
            // We are going to use previously assigned uniqueID for this slide
            if (uid > 0)
            {
                Log.Echo("This UID is mapped to original UID: " + uid.ToString() + "\n");
                // More than one slide uses this unique image, so it cannot be changed in place:
                // the slide either keeps it as is or moves to another unique slide.
                if (PPTImager.dbAccess.GetSlideCount(uid, false) > 1)
                {
                    string uidText = PPTImager.dbAccess.GetSlideUIDText(uid);
                    // if this is false or we cant compare images you will have to create a new unique image
                    // I tried storing the hash in the database. But this is no good because we have to normalize
                    // the image... damn... 
                    if ((uidText != textFromSlide) ||
                       (CompareClass.CompareHashes(p, Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + uid + ".Png") <= 98))
                    {
                        // a) maybe look for this image store in the database
                        int index = FindUIDInDB(p, hashValue, textFromSlide);
                        // No existing unique slide fits, so a new one is made. Example: with a
                        // stored maximum of 41 this slide becomes unique slide 42 and its image is
                        // copied to 42.Png in the images folder. The old uid and its label flag go
                        // to InsertUniqueSlide, and AddTagsForUID links the new number with the ID
                        // the insert returns.
                        if (index == 0)
                        {
                            countUID = PPTImager.dbAccess.GetMaxCounterValue() + 1;
                            index = countUID;
                            uid = PPTImager.dbAccess.InsertUniqueSlide(countUID, 
                                textFromSlide,
                                uid, 
                                PPTImager.dbAccess.IsSlideUIDLabeled(uid), 
                                hashValue,
                                uid );

                            PPTImager.dbAccess.AddTagsForUID(countUID, uid);
                            File.Copy(filename, Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + index + ".Png", true);
                            PPTImager.dbAccess.UpdateSlideInfo(index, sid, slidePos, pid, SlideComments, Notes);
                            PPTImager.dbAccess.UpdateParentSlideInfo(index, sid, pid);
                        }
                        else
                        {
                            // Another unique slide matches in text, hash and image: this slide is
                            // pointed at it, it is marked clean, and the PNG is copied only when
                            // that number has no image file yet, a case FindUIDInDB lets through.
                            PPTImager.dbAccess.UpdateSlideInfo(index, sid, slidePos, pid, SlideComments, Notes);
                            PPTImager.dbAccess.UpdateParentSlideInfo(index, sid, pid);
                            PPTImager.dbAccess.UpdateUIDDirty(index, false);
                            if (File.Exists(Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + index.ToString() + ".Png") == false)
                                File.Copy(filename, Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + index + ".Png", true);
                        }
                        return index;
                    }
                }
                else
                {
                    Log.Echo("UID is mapped to to ONLY one slide. \n");

                    // As the only user this slide may change the unique slide itself: text and
                    // hash are replaced and the image overwritten. A failed copy is only logged,
                    // leaving the old image under this number.
                    PPTImager.dbAccess.UpdateUniqueSlideText(textFromSlide, hashValue, uid);
                    try
                    {
                        File.Copy(filename, Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + uid + ".Png", true);
                    }
                    catch (Exception e)
                    {
                        Log.Echo("Error on copying file: " + uid.ToString() + "\n");
                    }
                }
                // Reached when the slide keeps its current unique image: either it is the only
                // user, or its text still matches and the image scores above 98. A score above 98
                // but not above 99 keeps a slide here yet would not be a match in FindUIDInDB.
                PPTImager.dbAccess.UpdateSlideInfo(uid, sid, slidePos, pid, SlideComments, Notes);
                PPTImager.dbAccess.UpdateUIDDirty(uid, false);
                return uid;
            }
            else // finally check if the text is matches
            {
                // With no recorded unique ID the slide needs a new row, so InsertSlide is used in
                // both branches below instead of UpdateSlideInfo.
                int index = FindUIDInDB(p, hashValue, textFromSlide);
                if (index == 0)
                {
                    // listOfSlides is what DeleteSlides returned in AddPPTToDB; a match on slide
                    // ID lets the new unique slide take the previous one's label flag and record
                    // its old unique ID as original.
                    PPTSlide oldparentslide = listOfSlides.Find(slide => slide.slideID == sid);

                    Log.Echo("This old UID is for : " + sid.ToString() + " " + pid.ToString() + " Original: " + uid.ToString() + "\n");

                    // Copy the image to the decided location
                    countUID = PPTImager.dbAccess.GetMaxCounterValue() + 1;
                    index = countUID;

                    if (oldparentslide != null)
                    {
                        Log.Echo("PPTImager initialized with counter2 " + countUID + " original id: " + oldparentslide.slideUID);
                        int uidold = PPTImager.dbAccess.InsertUniqueSlide(countUID, textFromSlide, 0,
                            PPTImager.dbAccess.IsSlideUIDLabeled(oldparentslide.slideUID),
                            hashValue, oldparentslide.slideUID);
                        PPTImager.dbAccess.AddTagsForUID(countUID, uidold);
                    }
                    else
                    {
                        Log.Echo("PPTImager initialized with counter2 " + countUID + " nwid: " + 0);
                        // Without an earlier slide, 0 is passed as original and for the tags, and
                        // the label flag is false.
                        PPTImager.dbAccess.InsertUniqueSlide(countUID, textFromSlide, 0, false, hashValue, 0);
                        PPTImager.dbAccess.AddTagsForUID(countUID, 0);
                    }
                    File.Copy(filename, Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + index + ".Png", true);

                    PPTImager.dbAccess.InsertSlide(index, sid, slidePos, pid, SlideComments, Notes);
                    PPTImager.dbAccess.UpdateParentSlideInfo(index, sid, pid);
                }
                else
                {
                    PPTImager.dbAccess.InsertSlide(index, sid, slidePos, pid, SlideComments, Notes);
                    PPTImager.dbAccess.UpdateParentSlideInfo(index, sid, pid);
                    PPTImager.dbAccess.UpdateUIDDirty(index, false);
                    if (File.Exists(Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + index.ToString() + ".Png") == false)
                        File.Copy(filename, Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + index + ".Png", true);
                }
                return index;
            }
        }
    
        /// <summary>
        /// This method checks if the given text, hash value and image matches with any of the previous
        /// uniquely identified slide and returns it.
        /// </summary>
        /// <param name="textFromSlide">text in slide </param>
        /// <param name="p">hash of the image to be compared</param>
        /// <returns></returns>
        private int FindUIDInDB(IntPtr p, int hashValue, String textFromSlide)
        {
            // Returns 0 when nothing fits, so callers read 0 as no match.
            int uid = 0;
            // Each candidate must unbox to int, or the foreach throws InvalidCastException.
            ArrayList searchlist = PPTImager.dbAccess.GetSlideTextMatch(textFromSlide, hashValue);
            if (searchlist != null)
            {
                foreach (int item in searchlist)
                {
                    // A candidate whose PNG is missing is accepted on the database match alone,
                    // and callers then copy the new image under that number. One with a file must
                    // score above 99, a stricter bar than the above-98 test that keeps a slide on
                    // its current image.
                    if (File.Exists(Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + item.ToString() + ".Png"))
                    {
                        if (CompareClass.CompareHashes(p, Go._currentDir + Go.IndexConfiguration.ImagePath + @"\" + item.ToString() + ".Png") > 99)
                        {
                            searchlist.Clear();
                            return item;
                        }
                    }
                    else
                    {
                        searchlist.Clear();
                        return item;
                    }
                }
                searchlist.Clear();
            }
            return uid;
        }

        /// <summary>
        /// Images one deck and returns its PPTInfo, or null on any failure. filesScanned is
        /// incremented first, so failed decks are counted too. Afterwards the shared temp image and
        /// the *.tmp files directly in the deck's folder are deleted; GetFiles without a search
        /// option does not look into subfolders.
        /// </summary>
        public PPTInfo pptThumbnail(FileInfo fi, int pptId)
        {
            Go.filesScanned++;
            try
            {
                String realPPTName = fi.FullName;
                PPTInfo pptInfo = null;

                try
                {
                    pptInfo = DoAsposeSave(realPPTName, fi.LastWriteTimeUtc, pptId);
                }
                catch (System.Exception e)
                {
                    // Returning here skips the cleanup below for this deck.
                    Log.Echo("FAIL Aspose <file>." + fi.Extension + "\n" + e.ToString());
                    return null;
                }

                DeleteFile(Go.ImagePathTemp);

                // These are files created by PP that we need to clean up after 
                // ourselves
                string[] tempFiles = Directory.GetFiles(fi.DirectoryName, "*.tmp");

                foreach (string file in tempFiles)
                {
                    DeleteFile(file);
                }

                return (pptInfo);
            }
            catch (OleDbException ex)
            {
                Log.Echo("FAIL DB in main ppt run " + ex.ToString() + "code:" + ex.ErrorCode);
            }
            catch (System.Exception e)
            {
                Log.Echo("FAIL main ppt run" + e.ToString());
            }

            return null;
        }

        /// <summary>
        /// The time uses underscores because colons are not allowed in Windows file names, e.g.
        /// 14:05:09 gives 14_05_09. The date part follows the current culture's long date pattern,
        /// and two calls within the same second give the same name.
        /// </summary>
        public string GetTempFileName()
        {
            return "indexing" + DateTime.Now.ToLongDateString()+ "," + DateTime.Now.ToString(@"HH_mm_ss");
        }

        /// <summary>
        /// Lies under the data directory, while images go under Go._currentDir; the trailing
        /// backslash lets callers append a file name directly.
        /// </summary>
        public static string GetTempFilePath()
        {
            return (Go._currentDataDir + Go.IndexConfiguration.TempPath + @"\");
        }

        /// <summary>
        /// pptId is the existing deck ID, or 0 to create a placeholder row first, so a deck
        /// that fails to open still has a row to attach the error slide to.
        /// </summary>
        private PPTInfo DoAsposeSave(String realPPTName, DateTime modifiedDateTime, int pptId)
        {
            // server kickoff 
            MonitorFileCBClient monitor = new MonitorFileCBClient();

            // Start is sent before the file is opened and End once opening has succeeded or
            // failed; a failed notification is ignored, so imaging goes on without a listener.
            try
            {
                monitor.Start();
            }
            catch (Exception e)
            {}  


            PPTInfo pptInfo = null;

            List<PPTSlide> oldSlides = new List<PPTSlide>();

            String PPTAuthor = "";
            int TotalSlides = 0;
            int slideId = 0;
            int slideNo = 0;

            if (pptId == 0)
            {
                pptId = AddPPTToDBDummy(realPPTName, "", modifiedDateTime, 0);
            }

            Aspose.Slides.Presentation pres = null;

            try
            {
                // Opening the file, reading its author and counting slides decide between the
                // error path below and normal imaging.
                pres = new Aspose.Slides.Presentation(realPPTName);

                PPTAuthor = pres.DocumentProperties.Author;

                TotalSlides = pres.Slides.Count;
            }
            catch (System.Exception e)
            {
                Log.Echo("FAIL " + e.Message + "\n" + e.StackTrace + "\n" +
                ((e.InnerException != null) ? e.InnerException.Message : ""));

                Log.Echo("FAIL to get author and date" + e.ToString());
                Log.Echo("FAIL to PPTImage Thumbnail");

                // The failed deck is recorded with one slide. pptId is positive by now, so
                // AddPPTToDB updates the row and deletes slides from any earlier run before the
                // error slide is added.
                pptInfo = AddPPTToDB(realPPTName, PPTAuthor, modifiedDateTime, 1, ref pptId, ref oldSlides);

                // FileError.png is a relative path, resolved against the process's current
                // directory; without that file the deck keeps no slide rows.
                if (File.Exists("FileError.png"))
                {
                    // The error slide uses slide ID 0, position 0, notes Failed and text PPT
                    // Failed, and goes through the same unique-image matching as real slides.
                    int indexexc = AddUniqueSlideToPPTDB(0, pptInfo.PPTId, 0, "", "Failed",
                    "PPT Failed", "FileError.png", ref oldSlides);
                    Log.Echo("PPT FAILED U: " + indexexc.ToString() + " L:" + "0");
                }
                try
                {
                    monitor.End();
                    monitor.Close();
                }
                catch (Exception x)
                { }


                return pptInfo;
            }
            
            // server kickoff
            try
            {
                monitor.End();
                monitor.Close();
            }
            catch(Exception e)
            { }  


            // A fresh list replaces oldSlides; for a deck already in the database AddPPTToDB
            // deletes its slide rows and fills this list for the per-slide lookups below.
            oldSlides = new List<PPTSlide>();
            pptInfo = AddPPTToDB(realPPTName, PPTAuthor, modifiedDateTime, TotalSlides, ref pptId, ref oldSlides);
           
            // Now for each slide do a pptThumbnail
            IndexerQueue.cpulimiter.Throttle(5);

            if (pptInfo != null)
            
            {
                // note the slideID (the application ID) is not the slideNumber ( the property SlideNumber) - 
                // it's actually the ID of something in the storage - this shows up in the SlideID itself in the database
                // e.g. http://www.aspose.com/docs/display/slidesnet/Cloning+a+Slide+from+a+Presentation

                Aspose.Slides.ISlide[] slides = pres.Slides.ToArray();
                foreach (Aspose.Slides.ISlide slide in slides)
                {
                    slideId = (int)slide.SlideId;
                    slideNo = slide.SlideNumber;
                    if (slide != null && slide.SlideNumber >= 0)
                    {
                        slideId = (int)slide.SlideId;
                        slideNo = slide.SlideNumber;

                        // Get NOTES
                        String notes = "";

                        // Get TEXT
                        String text = "";

                        // Get COMMENTS
                        String comments = "";

                        // Every non-empty text portion of every text box is appended with a
                        // trailing space, so portions Title and Body give "Title Body ".
                        foreach (Aspose.Slides.ITextFrame textframe in Aspose.Slides.Util.SlideUtil.GetAllTextBoxes(slide))
                        {
                            foreach (Aspose.Slides.Paragraph para in textframe.Paragraphs)
                            {
                                foreach (Aspose.Slides.Portion po in para.Portions)
                                {
					if (po.Text.Length > 0)
					{
	                                        text = text + po.Text + " ";
					} 
                                }
                            }
                        }

                        #region Comments
                        // so check for comments -- maybe this is only in PPT 2003	
                        Aspose.Slides.IComment[] comments2007 = slide.GetSlideComments(null);


                        // Comment texts are joined the same way, each followed by a space.
                        if (comments2007.Length > 0)
                        {
                            foreach (Aspose.Slides.IComment comment2007 in comments2007)
                            {
                                comments = comments + comment2007.Text + " ";
                            }
                        }
                        #endregion

                        #region Notes	

                        // Notes stay empty unless the slide has a notes slide with a text frame.
                        if(slide.NotesSlideManager.NotesSlide != null)
                        if (slide.NotesSlideManager.NotesSlide.NotesTextFrame != null)
                        {
                            notes = slide.NotesSlideManager.NotesSlide.NotesTextFrame.Text;
                        }
                        #endregion Notes

                        IndexerQueue.cpulimiter.Throttle(5);

                        // thumbnail should be done last about 1-2 s to convert thumbnail (2 processor). 
                        try
                        {
                            // GetThumbnail(1, 1) renders at scale 1 in both directions;
                            // ResizeImage fits it onto a 720 by 540 canvas and writes
                            // Go.ImagePathTemp, the file AddUniqueSlideToPPTDB reads next, so the
                            // two must run in this order.
                            Image thumbnail = slide.GetThumbnail(1, 1);
                            ResizeImage(thumbnail, 720, 540);
                            int index = AddUniqueSlideToPPTDB(
                                slideId,        
                                pptInfo.PPTId,         
                                slideNo,         
                                comments,        
                                notes,       
                                text,        
                                Go.ImagePathTemp, 
                                ref oldSlides); // Picture

                            Log.Echo("U: " + index.ToString() + " L:" + text.Length);
                            IndexerQueue.cpulimiter.Throttle(5);
                        }
                        catch (System.Exception e)
                        {
                            // Any failure in rendering or storing lands here; if dummyslide.png
                            // exists in the current directory the slide is stored with that image,
                            // otherwise it gets no row.
                            Log.Echo("FAIL 2007 imaging, addign dummy slide" + slideNo + "\n" + e.ToString());
                            if (File.Exists("dummyslide.png"))
                            {
                                int index = AddUniqueSlideToPPTDB(
                                              slideId,       
                                              pptInfo.PPTId,        
                                              slideNo,        
                                              comments,        
                                              notes,      
                                              text,       
                                              "dummyslide.png", // Picture
                                              ref oldSlides);

                                Log.Echo("U: " + index.ToString() + " L:" + text.Length);
                            }
                        }
                    }
                }
            }

            return (pptInfo);
        }

        #region ResizeImage


        /// <summary>
        /// Thumbnail export fails often for aspect ratio
        /// http://support.microsoft.com/default.aspx?scid=kb;en-us;Q239660
        /// </summary>
        public void ResizeImage(Image FullsizeImage, int MaxWidth, int MaxHeight)
        {
            // Letterboxes the image onto a black MaxWidth by MaxHeight canvas keeping its aspect
            // ratio, and saves the result as PNG to Go.ImagePathTemp. The input image is disposed
            // here, so callers must not use it afterwards.
            float canvasRatio = (float)MaxWidth / MaxHeight;
            float originalRatio = (float)FullsizeImage.Width / FullsizeImage.Height;

            int width = MaxWidth;
            int height = MaxHeight;

            Bitmap bitmap = new Bitmap(MaxWidth, MaxHeight,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            bitmap.SetResolution(FullsizeImage.HorizontalResolution,
                FullsizeImage.VerticalResolution);

            // Two 180-degree turns leave the pixels in their original orientation.
            FullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
            FullsizeImage.RotateFlip(RotateFlipType.Rotate180FlipNone);

            Graphics g = Graphics.FromImage(bitmap);

            g.Clear(Color.Black);

            g.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Narrower than the canvas: the height is filled and the image centred horizontally.
            // Example on 720x540: a 400x600 source becomes 400*540/600 = 360 wide, placed
            // (720-360)/2 = 180 pixels from the left; integer division truncates.
            if (originalRatio < canvasRatio)
            {
                width = (FullsizeImage.Width * MaxHeight) / FullsizeImage.Height;
                height = MaxHeight;

                // The source rectangle starts at (2, 1), so the two leftmost columns and the top
                // row of the rendered slide are left out.
                g.DrawImage(FullsizeImage, new RectangleF((MaxWidth - width) / 2, 0, width, height),
                    new RectangleF(2, 1, FullsizeImage.Width - 2, FullsizeImage.Height - 1),
                    GraphicsUnit.Pixel);

                // Graphics.Save only records drawing state; the picture reaches disk through
                // bitmap.Save below.
                g.Save();
            }
            else if (originalRatio > canvasRatio)
            {
                // Center the image vertically
                height = (FullsizeImage.Height * MaxWidth) / FullsizeImage.Width;
                // Example on 720x540: a 1000x500 source gets height 500*720/1000 = 360 and a top
                // offset of (540-360)/2 = 90.
                width = MaxWidth;

                g.DrawImage(FullsizeImage, new RectangleF(0, (MaxHeight - height) / 2, width, height),
                    new RectangleF(2, 1, FullsizeImage.Width - 2, FullsizeImage.Height - 1),
                    GraphicsUnit.Pixel);
            }
            else
            {
                // Equal ratios fill the whole canvas.
                g.DrawImage(FullsizeImage, new RectangleF(0, 0, width, height),
                    new RectangleF(2, 1, FullsizeImage.Width - 2, FullsizeImage.Height - 1),
                    GraphicsUnit.Pixel);
            }

            g.Save();

            FullsizeImage.Dispose();

            // The full path has this host's separators, which the image encoder needs.
            bitmap.Save(Path.GetFullPath(Go.ImagePathTemp),
                System.Drawing.Imaging.ImageFormat.Png);

            bitmap.Dispose();
        }
        #endregion ResizeImage


        /// <summary>
        /// Ignores every error, so a file that is locked or already gone is simply left as is.
        /// </summary>
        public static void DeleteFile(string filename)
        {
            try
            {
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (System.Exception e)
            {
            }
            
        }

        #region for timeout

        /// <summary>
        /// Check if any powerpoint is active
        /// </summary>
        /// <returns></returns>
        public static bool IsPowerpointActive()
        {
            // FindWindow with a null title returns the first top-level window of that class, or 0
            // when there is none.
            int hndPPFrame = PPTImager.FindWindow("PPTFrameClass", null);
            int hndP12Frame = PPTImager.FindWindow("PP12FrameClass", null);
            int hndP11Frame = PPTImager.FindWindow("PP11FrameClass", null);
            int hndScreen = PPTImager.FindWindow("screenClass", null);

            Process PowerPointProcess = null;

            if (PowerPointProcess == null)
            {
                // Only the first POWERPNT process found is examined.
                Process[] arrProcess = Process.GetProcessesByName("POWERPNT");
                if ((arrProcess != null) && (arrProcess.Length > 0))
                    PowerPointProcess = arrProcess[0];
            }
            if (PowerPointProcess != null)
            {
                // A screenClass window from any process counts as active whenever a POWERPNT
                // process runs.
                if (hndScreen > 0)
                {
                    return true;
                }
                else if (PowerPointProcess.MainWindowHandle != IntPtr.Zero)
                {
                    int hndParentWindow;

                    // Otherwise the main window must be one of the frame windows found above, and
                    // the foreground window or one of its owners must be that main window.
                    if ((PowerPointProcess.MainWindowHandle.ToInt32() == hndP12Frame) ||
                    (PowerPointProcess.MainWindowHandle.ToInt32() == hndPPFrame) ||
                    (PowerPointProcess.MainWindowHandle.ToInt32() == hndP11Frame))
                    {
                        hndParentWindow = PPTImager.GetForegroundWindow();
                        while ((hndParentWindow != 0) && (hndParentWindow != PowerPointProcess.MainWindowHandle.ToInt32()))
                            hndParentWindow = PPTImager.GetWindow(hndParentWindow, 4);
                        if (hndParentWindow == PowerPointProcess.MainWindowHandle.ToInt32())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion timeout 
    }
}
