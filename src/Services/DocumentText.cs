using System.Text;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using A = DocumentFormat.OpenXml.Drawing;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Elsatra.Services;

/// <summary>
/// The plain text of a document, for the assistant to read: PDF through PdfPig, Word, Excel and
/// PowerPoint through OpenXml, anything else as UTF-8 text. Shared by chat attachments and the
/// ReadFileContent tool.
/// </summary>
public static class DocumentText
{
    /// <summary>The extensions read as documents rather than as text.</summary>
    public static bool IsDocument(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() is ".pdf" or ".docx" or ".xlsx" or ".pptx";

    public static string Extract(string fileName, byte[] bytes)
    {
        switch (Path.GetExtension(fileName).ToLowerInvariant())
        {
            case ".pdf":
            {
                using var pdf = PdfDocument.Open(bytes);
                // One line of words per page, in reading order as PdfPig finds it.
                return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
            }
            case ".docx":
            {
                using var doc = WordprocessingDocument.Open(new MemoryStream(bytes), false);
                var body = doc.MainDocumentPart?.Document?.Body;
                return body == null ? string.Empty : string.Join("\n", body.Descendants<W.Paragraph>().Select(p => p.InnerText));
            }
            case ".xlsx":
            {
                using var book = SpreadsheetDocument.Open(new MemoryStream(bytes), false);
                var wb = book.WorkbookPart!;
                var shared = wb.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().Select(s => s.InnerText).ToList() ?? new();
                var sb = new StringBuilder();
                // Each sheet under its name, one row a line, cells separated by tabs.
                foreach (var sheet in wb.Workbook.Sheets?.Elements<S.Sheet>() ?? Enumerable.Empty<S.Sheet>())
                {
                    sb.AppendLine("# " + sheet.Name);
                    var part = (WorksheetPart)wb.GetPartById(sheet.Id!);
                    foreach (var row in part.Worksheet.Descendants<S.Row>())
                        sb.AppendLine(string.Join("\t", row.Elements<S.Cell>().Select(c =>
                            c.DataType?.Value == S.CellValues.SharedString && int.TryParse(c.CellValue?.Text, out int i) && i < shared.Count
                                ? shared[i]
                                : c.CellValue?.Text ?? c.InnerText)));
                }
                return sb.ToString();
            }
            case ".pptx":
            {
                using var deck = PresentationDocument.Open(new MemoryStream(bytes), false);
                var pres = deck.PresentationPart!;
                var slideIds = pres.Presentation.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>() ?? Enumerable.Empty<DocumentFormat.OpenXml.Presentation.SlideId>();
                // Slides in the deck's order, each text paragraph a line.
                return string.Join("\n", slideIds.Select((id, n) =>
                {
                    var slide = (SlidePart)pres.GetPartById(id.RelationshipId!);
                    return $"Slide {n + 1}:\n" + string.Join("\n", slide.Slide.Descendants<A.Paragraph>().Select(p => p.InnerText));
                }));
            }
            default:
                return Encoding.UTF8.GetString(bytes);
        }
    }
}
