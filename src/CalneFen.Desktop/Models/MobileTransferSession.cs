/*
 * Immutable record bundling a URL, its QR code image, a local expiry time, a target folder and
 * network URLs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace CalneFen.Desktop.Models;

public sealed record MobileTransferSession(
    string Url,
    BitmapSource QrCode,
    DateTime ExpiresLocal,
    string TargetFolder,
    IReadOnlyList<string> NetworkUrls);
