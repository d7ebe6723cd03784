/*
 * Holds the choices for how PDFs are viewed and edited, whether images and text open inside the
 * app, and a list of per-file program associations. Clone produces a copy that can be edited
 * without changing the original.
 */
using System.Linq;

namespace CalneFen.Desktop.Models;

public sealed class ViewerSettings
{
    public ViewerMode PdfViewerMode { get; set; }

    public string CustomPdfViewerPath { get; set; } = string.Empty;

    public PdfEditorMode PdfEditorMode { get; set; }

    public string PdfEditorPath { get; set; } = string.Empty;

    public bool OpenImagesInternally { get; set; } = true;

    public bool OpenTextInternally { get; set; } = true;

    public List<FileProgramAssociation> FileAssociations { get; set; } = [];

    /// <summary>
    /// Scalar settings are copied directly, and each association is copied through its own Clone
    /// into a new list, so adding or removing entries in the copy leaves the original list
    /// untouched.
    /// </summary>
    public ViewerSettings Clone()
    {
        return new ViewerSettings
        {
            PdfViewerMode = PdfViewerMode,
            CustomPdfViewerPath = CustomPdfViewerPath,
            PdfEditorMode = PdfEditorMode,
            PdfEditorPath = PdfEditorPath,
            OpenImagesInternally = OpenImagesInternally,
            OpenTextInternally = OpenTextInternally,
            FileAssociations = FileAssociations.Select(item => item.Clone()).ToList()
        };
    }
}
