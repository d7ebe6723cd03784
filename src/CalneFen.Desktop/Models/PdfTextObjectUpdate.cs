/*
 * Holds one edit position as a pair of double coordinates.
 */
namespace CalneFen.Desktop.Models;

public sealed record PdfEditPoint(double X, double Y);
