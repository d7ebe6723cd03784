using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using NTwain;
using NTwain.Data;

namespace CalneFen.ScannerBridge;

internal sealed record TwainScanResult(
    bool Success,
    bool Cancelled,
    string OutputPath,
    string Detail,
    string Architecture,
    IReadOnlyList<string> OutputPaths = null!);
