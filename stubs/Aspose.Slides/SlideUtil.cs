// Stand-in for the Aspose.Slides library, which cannot be had: it reads .pptx through
// DocumentFormat.OpenXml. Only the member that the service calls is here.
namespace Aspose.Slides.Util
{
    public static class SlideUtil
    {
        /// <summary>
        /// One text frame per shape on the slide that has a text body (p:sp with p:txBody, grouped
        /// shapes included), in document order.
        /// </summary>
        public static ITextFrame[] GetAllTextBoxes(ISlide slide)
        {
            return ((Slide)slide).TextFrames.ToArray();
        }
    }
}
