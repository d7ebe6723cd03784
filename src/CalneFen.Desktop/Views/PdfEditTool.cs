/*
 * Lists the PDF editing tools: every PdfPageEditKind member, plus Select, OriginalText and
 * ReplaceText, in a different order, so integer casts between them mismatch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Views;
internal enum PdfEditTool
{
    Select,
    OriginalText,
    Text,
    ReplaceText,
    Highlight,
    Underline,
    Strikeout,
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Checkmark,
    Stamp,
    Cover,
    Redaction,
    Drawing,
    Image,
}
