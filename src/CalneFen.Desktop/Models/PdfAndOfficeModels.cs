/*
 * Declares the option sets for choosing a PDF editor, the office document types and the kinds of
 * edits made on a PDF page.
 */
namespace CalneFen.Desktop.Models;

public enum PdfEditorMode
{
    PdfStudio,
    SystemDefault,
    CustomProgram,
}

public enum OfficeDocumentType
{
    Letter,
    Invoice,
    Reminder,
    Offer,
}

public enum PdfPageEditKind
{
    Text,
    Highlight,
    Cover,
    Redaction,
    Drawing,
    Image,
    Underline,
    Strikeout,
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Stamp,
    Checkmark,
}
