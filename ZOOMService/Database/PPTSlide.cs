namespace ZOOMService.Database
{
    /// <summary>
    /// A slide of a deck, by its id in the deck, and the unique slide whose image it shows.
    /// </summary>
    public class PPTSlide
    {
        public int slideID;
        public int slideUID;

        public PPTSlide(int slideID, int slideUID)
        {
            this.slideID = slideID;
            this.slideUID = slideUID;
        }
    }
}
