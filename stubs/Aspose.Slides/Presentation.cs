// Stand-in for the Aspose.Slides library, which cannot be had: it reads .pptx through
// DocumentFormat.OpenXml. Only the members that the service calls are here. The licence always
// refuses; a presentation is read whole when it is opened and the package is closed at once, so no
// file stays locked; a thumbnail is a plain white image with the slide's text on it, not a real
// rendering.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    /// <summary>Stands in for the licence check: it always refuses and creates no file.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException(
                "No valid Aspose.Slides licence: this stand-in accepts no licence ('" + licenseName + "').");
        }
    }

    public class DocumentProperties
    {
        internal DocumentProperties(string author)
        {
            Author = author;
        }

        /// <summary>The package's creator, "" when absent.</summary>
        public string Author { get; private set; }
    }

    public class Presentation
    {
        private const double EmuPerPixel = 12700.0; // 72 dpi

        /// <summary>Opens a .pptx; a file that is not a readable .pptx throws.</summary>
        public Presentation(string path)
        {
            using (PresentationDocument doc = PresentationDocument.Open(path, false))
            {
                PresentationPart presPart = doc.PresentationPart;
                if (presPart == null || presPart.Presentation == null)
                    throw new InvalidOperationException("Not a presentation: " + path);

                DocumentProperties = new DocumentProperties(doc.PackageProperties.Creator ?? "");

                int width = 720, height = 540;
                P.SlideSize size = presPart.Presentation.SlideSize;
                if (size != null && size.Cx != null && size.Cy != null && size.Cx.Value > 0 && size.Cy.Value > 0)
                {
                    width = (int)Math.Round(size.Cx.Value / EmuPerPixel);
                    height = (int)Math.Round(size.Cy.Value / EmuPerPixel);
                }

                Slides = new List<ISlide>();
                P.SlideIdList idList = presPart.Presentation.SlideIdList;
                if (idList != null)
                {
                    foreach (P.SlideId sldId in idList.Elements<P.SlideId>())
                    {
                        SlidePart slidePart = (SlidePart)presPart.GetPartById(sldId.RelationshipId.Value);
                        Slides.Add(new Slide(sldId.Id.Value, Slides.Count + 1, slidePart, width, height));
                    }
                }
            }
        }

        public DocumentProperties DocumentProperties { get; private set; }

        /// <summary>The slides in presentation order.</summary>
        public List<ISlide> Slides { get; private set; }
    }

    public interface ISlide
    {
        uint SlideId { get; }
        int SlideNumber { get; }
        NotesSlideManager NotesSlideManager { get; }
        IComment[] GetSlideComments(ICommentAuthor author);
        Image GetThumbnail(float scaleX, float scaleY);
    }

    public class Slide : ISlide
    {
        private readonly IComment[] comments;
        private readonly int width;
        private readonly int height;

        internal Slide(uint id, int number, SlidePart part, int width, int height)
        {
            SlideId = id;
            SlideNumber = number;
            this.width = width;
            this.height = height;

            TextFrames = new List<ITextFrame>();
            if (part.Slide != null)
            {
                foreach (P.Shape shape in part.Slide.Descendants<P.Shape>())
                {
                    if (shape.TextBody != null)
                        TextFrames.Add(new TextFrame(shape.TextBody));
                }
            }

            var list = new List<IComment>();
            if (part.SlideCommentsPart != null && part.SlideCommentsPart.CommentList != null)
            {
                foreach (P.Comment c in part.SlideCommentsPart.CommentList.Elements<P.Comment>())
                    list.Add(new Comment(c.Text != null ? c.Text.Text ?? "" : ""));
            }
            comments = list.ToArray();

            NotesSlide notes = null;
            if (part.NotesSlidePart != null && part.NotesSlidePart.NotesSlide != null)
            {
                TextFrame body = null;
                foreach (P.Shape shape in part.NotesSlidePart.NotesSlide.Descendants<P.Shape>())
                {
                    P.PlaceholderShape ph = shape.NonVisualShapeProperties != null
                        && shape.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties != null
                        ? shape.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties.PlaceholderShape
                        : null;
                    if (ph != null && ph.Type != null && ph.Type.Value == P.PlaceholderValues.Body && shape.TextBody != null)
                    {
                        body = new TextFrame(shape.TextBody);
                        break;
                    }
                }
                notes = new NotesSlide(body);
            }
            NotesSlideManager = new NotesSlideManager(notes);
        }

        /// <summary>The slide's id from p:sldIdLst.</summary>
        public uint SlideId { get; private set; }

        /// <summary>1-based position in the presentation.</summary>
        public int SlideNumber { get; private set; }

        public NotesSlideManager NotesSlideManager { get; private set; }

        internal List<ITextFrame> TextFrames { get; private set; }

        /// <summary>The slide's comments; the author is ignored (null means all authors).</summary>
        public IComment[] GetSlideComments(ICommentAuthor author)
        {
            return comments;
        }

        /// <summary>A white image of the slide size times the scale with the slide's text in black.</summary>
        public Image GetThumbnail(float scaleX, float scaleY)
        {
            int w = Math.Max(1, (int)Math.Round(width * scaleX));
            int h = Math.Max(1, (int)Math.Round(height * scaleY));
            var bitmap = new Bitmap(w, h);
            // A new bitmap under libgdiplus has no resolution; a rendered slide has 72 dpi.
            bitmap.SetResolution(72, 72);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 24f * Math.Min(scaleX, scaleY), GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                float margin = 20f * Math.Min(scaleX, scaleY);
                float y = margin;
                foreach (ITextFrame frame in TextFrames)
                {
                    string text = frame.Text;
                    if (text.Length == 0)
                        continue;
                    SizeF size = g.MeasureString(text, font, (int)Math.Max(1f, w - 2 * margin));
                    g.DrawString(text, font, Brushes.Black, new RectangleF(margin, y, w - 2 * margin, size.Height));
                    y += size.Height + margin / 2;
                    if (y >= h)
                        break;
                }
            }
            return bitmap;
        }
    }

    public class NotesSlideManager
    {
        internal NotesSlideManager(NotesSlide notesSlide)
        {
            NotesSlide = notesSlide;
        }

        /// <summary>Null when the slide has no notes part.</summary>
        public NotesSlide NotesSlide { get; private set; }
    }

    public class NotesSlide
    {
        internal NotesSlide(ITextFrame notesTextFrame)
        {
            NotesTextFrame = notesTextFrame;
        }

        /// <summary>The notes' body placeholder text, null when there is none.</summary>
        public ITextFrame NotesTextFrame { get; private set; }
    }

    public interface ITextFrame
    {
        List<Paragraph> Paragraphs { get; }

        /// <summary>The paragraphs' text joined with "\r".</summary>
        string Text { get; }
    }

    public class TextFrame : ITextFrame
    {
        internal TextFrame(P.TextBody body)
        {
            Paragraphs = body.Elements<D.Paragraph>().Select(p => new Paragraph(p)).ToList();
        }

        public List<Paragraph> Paragraphs { get; private set; }

        public string Text
        {
            get { return string.Join("\r", Paragraphs.Select(p => p.Text)); }
        }
    }

    public class Paragraph
    {
        internal Paragraph(D.Paragraph para)
        {
            Portions = para.Elements<D.Run>()
                .Select(r => new Portion(r.Text != null ? r.Text.Text ?? "" : ""))
                .ToList();
        }

        public List<Portion> Portions { get; private set; }

        /// <summary>The portions' text run together.</summary>
        public string Text
        {
            get { return string.Concat(Portions.Select(p => p.Text)); }
        }
    }

    public class Portion
    {
        internal Portion(string text)
        {
            Text = text;
        }

        /// <summary>The run's a:t text.</summary>
        public string Text { get; private set; }
    }

    public interface ICommentAuthor
    {
    }

    public interface IComment
    {
        string Text { get; }
    }

    public class Comment : IComment
    {
        internal Comment(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
