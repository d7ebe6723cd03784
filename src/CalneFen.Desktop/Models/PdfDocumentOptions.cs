/*
 * Bundles PDF metadata, passwords, four permission flags and a flattening switch; by default every
 * permission is granted and nothing is flattened.
 */
namespace CalneFen.Desktop.Models;

public sealed record PdfDocumentOptions(
    string Title = "",
    string Author = "",
    string Subject = "",
    string Keywords = "",
    string UserPassword = "",
    string OwnerPassword = "",
    bool PermitPrint = true,
    bool PermitCopy = true,
    bool PermitModify = true,
    bool PermitAnnotations = true,
    bool FlattenAllPages = false);
