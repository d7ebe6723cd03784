/*
 * Immutable record bundling a URL, its QR code image, a local expiry time, file names and network
 * URLs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace CalneFen.Desktop.Models;

public sealed record MobileShareSession(
    string Url,
    BitmapSource QrCode,
    DateTime ExpiresLocal,
    IReadOnlyList<string> FileNames,
    IReadOnlyList<string> NetworkUrls);
