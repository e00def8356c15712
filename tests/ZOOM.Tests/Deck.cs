/*
 * Writes a small presentation package: one slide per given string, each holding a single shape
 * whose text body is that string as one run. The creator is "Tester", and a slide size of 9144000
 * by 6858000 EMU is 720 by 540 pixels at 12700 EMU per pixel. Returns the path, so a call can sit
 * inside another.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace ZOOM.Tests
{
    /// <summary>
    /// Writes a .pptx with one slide a text, each slide a text box.
    /// </summary>
    public static class Deck
    {
        public static string Write(string path, params string[] slides)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (PresentationDocument document = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
            {
                document.PackageProperties.Creator = "Tester";
                PresentationPart presentation = document.AddPresentationPart();
                presentation.Presentation = new P.Presentation(new P.SlideIdList(), new P.SlideSize { Cx = 9144000, Cy = 6858000 });
                // Slide ids start at 256 and rise by one, so the slide at index i has id 256 + i,
                // which the tests' Uid helper relies on.
                uint id = 256;
                foreach (string text in slides)
                {
                    SlidePart slide = presentation.AddNewPart<SlidePart>();
                    slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(
                        new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Text" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.ShapeProperties(),
                        new P.TextBody(new D.BodyProperties(), new D.Paragraph(new D.Run(new D.Text(text))))))));
                    presentation.Presentation.SlideIdList.Append(new P.SlideId { Id = id++, RelationshipId = presentation.GetIdOfPart(slide) });
                }
            }
            return path;
        }
    }
}
