// Stand-in for the NTwain library (TWAIN source manager and a scanner device), which is not served
// as a package here. It holds only the members TwainBridge calls: the session opens, lists one
// source, and an enabled source transfers one white A4 page of the resolution set on it as a BMP
// image, then disables itself. No TWAIN driver is touched.
using System.Reflection;
using System.Runtime.InteropServices;
using NTwain.Data;

namespace NTwain.Data
{
    public enum DataGroups
    {
        Control = 1,
        Image = 2,
    }

    public enum ReturnCode
    {
        Success = 0,
        Failure = 1,
        Cancel = 3,
    }

    public enum PixelType
    {
        BlackWhite,
        Gray,
        RGB,
    }

    public sealed class TWIdentity
    {
        private TWIdentity(string productName, DataGroups dataGroup)
        {
            ProductName = productName;
            DataGroup = dataGroup;
        }

        public string ProductName { get; }
        public DataGroups DataGroup { get; }

        public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly)
            => new(assembly.GetName().Name ?? "TWAIN-Anwendung", supportedGroups);
    }
}

namespace NTwain
{
    public enum SourceEnableMode
    {
        NoUI,
        ShowUI,
        ShowUIOnly,
    }

    public sealed class PlatformInfo
    {
        public static PlatformInfo Current { get; } = new();
        public bool IsApp64Bit => Environment.Is64BitProcess;
        /// <summary>
        /// Only stored in this stub. In NTwain this flag selects the newer TWAIN data source
        /// manager over the old one, but this stub loads no manager at all.
        /// </summary>
        public bool PreferNewDSM { get; set; } = true;
    }

    public sealed class TwainSession : IEnumerable<DataSource>
    {
        private readonly List<DataSource> _sources = [];

        public TwainSession(TWIdentity appId)
        {
            AppId = appId;
        }

        public TWIdentity AppId { get; }
        public bool IsOpen { get; private set; }
        public DataSource? CurrentSource { get; internal set; }

        public event EventHandler<DataTransferredEventArgs>? DataTransferred;
        public event EventHandler? TransferError;
        public event EventHandler? TransferCanceled;
        public event EventHandler? SourceDisabled;

        /// <summary>
        /// NTwain opens the data source manager and lists the installed drivers, while this stub
        /// adds one fixed source the first time. Repeated calls while open add nothing.
        /// </summary>
        public ReturnCode Open()
        {
            if (!IsOpen)
            {
                _sources.Add(new DataSource(this, "Stand-in TWAIN-Scanner"));
                IsOpen = true;
            }

            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            if (CurrentSource is not null) return ReturnCode.Failure;
            _sources.Clear();
            IsOpen = false;
            return ReturnCode.Success;
        }

        public IEnumerator<DataSource> GetEnumerator() => _sources.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal void RaiseDataTransferred(DataTransferredEventArgs args) => DataTransferred?.Invoke(this, args);
        internal void RaiseTransferError() => TransferError?.Invoke(this, EventArgs.Empty);
        internal void RaiseTransferCanceled() => TransferCanceled?.Invoke(this, EventArgs.Empty);
        internal void RaiseSourceDisabled() => SourceDisabled?.Invoke(this, EventArgs.Empty);
    }

    public sealed class DataSource
    {
        private readonly TwainSession _session;

        internal DataSource(TwainSession session, string name)
        {
            _session = session;
            Name = name;
        }

        public string Name { get; }
        public bool IsOpen { get; private set; }
        public bool IsEnabled { get; private set; }
        public SourceCapabilities Capabilities { get; } = new();

        public ReturnCode Open()
        {
            if (!_session.IsOpen || (_session.CurrentSource is not null && _session.CurrentSource != this)) return ReturnCode.Failure;
            IsOpen = true;
            _session.CurrentSource = this;
            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            if (!IsOpen) return ReturnCode.Failure;
            IsOpen = false;
            IsEnabled = false;
            _session.CurrentSource = null;
            return ReturnCode.Success;
        }

        /// <summary>
        /// mode, modal and windowHandle are ignored, so no driver dialog ever shows as it would in
        /// NTwain for ShowUI. The stub runs the transfer on a thread-pool task and delivers one
        /// white 24-bit A4 page at the current resolutions, whatever pixel type or feeder setting
        /// is chosen, then raises SourceDisabled.
        /// </summary>
        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle)
        {
            if (!IsOpen || IsEnabled) return ReturnCode.Failure;
            IsEnabled = true;
            var bitmap = WhitePageBitmap.Create(
                Capabilities.ICapXResolution.CurrentValue,
                Capabilities.ICapYResolution.CurrentValue);
            _ = Task.Run(() => Transfer(bitmap));
            return ReturnCode.Success;
        }

        private void Transfer(byte[] bitmap)
        {
            var native = Marshal.AllocHGlobal(bitmap.Length);
            try
            {
                Marshal.Copy(bitmap, 0, native, bitmap.Length);
                _session.RaiseDataTransferred(new DataTransferredEventArgs(native, bitmap.Length));
            }
            catch
            {
                _session.RaiseTransferError();
            }
            finally
            {
                Marshal.FreeHGlobal(native);
                IsEnabled = false;
                _session.RaiseSourceDisabled();
            }
        }
    }

    public sealed class DataTransferredEventArgs : EventArgs
    {
        private readonly int _length;

        internal DataTransferredEventArgs(IntPtr nativeData, int length)
        {
            NativeData = nativeData;
            _length = length;
        }

        public IntPtr NativeData { get; }
        /// <summary>
        /// Always null in this stub, while in NTwain it names the file written when a file transfer
        /// is used.
        /// </summary>
        public string? FileDataPath => null;

        public Stream? GetNativeImageStream()
        {
            if (NativeData == IntPtr.Zero) return null;
            var copy = new byte[_length];
            Marshal.Copy(NativeData, copy, 0, _length);
            return new MemoryStream(copy, writable: false);
        }
    }

    /// <summary>
    /// These are fixed lists and defaults, where NTwain reads each capability from the driver.
    /// Duplex supports only false here, so it can't be enabled.
    /// </summary>
    public sealed class SourceCapabilities
    {
        public CapabilityValue<float> ICapXResolution { get; } = new([75f, 100f, 150f, 200f, 300f, 600f], 200f);
        public CapabilityValue<float> ICapYResolution { get; } = new([75f, 100f, 150f, 200f, 300f, 600f], 200f);
        public CapabilityValue<PixelType> ICapPixelType { get; } = new([PixelType.BlackWhite, PixelType.Gray, PixelType.RGB], PixelType.RGB);
        public CapabilityValue<bool> CapFeederEnabled { get; } = new([false, true], false);
        public CapabilityValue<bool> CapAutoFeed { get; } = new([false, true], false);
        public CapabilityValue<bool> CapDuplexEnabled { get; } = new([false], false);
    }

    public sealed class CapabilityValue<T> where T : notnull
    {
        private readonly T[] _supported;

        internal CapabilityValue(T[] supported, T current)
        {
            _supported = supported;
            CurrentValue = current;
        }

        public bool CanSet => _supported.Length > 1;
        public T CurrentValue { get; private set; }

        public IEnumerable<T> GetValues() => _supported;

        public ReturnCode SetValue(T value)
        {
            if (!_supported.Contains(value)) return ReturnCode.Failure;
            CurrentValue = value;
            return ReturnCode.Success;
        }
    }

    internal static class WhitePageBitmap
    {
        private const double A4WidthInches = 210 / 25.4;
        private const double A4HeightInches = 297 / 25.4;

        // A bottom-up 24-bit BMP file filled with white, sized A4 at the given resolution.
        public static byte[] Create(float dpiX, float dpiY)
        {
            var width = (int)Math.Round(A4WidthInches * dpiX);
            var height = (int)Math.Round(A4HeightInches * dpiY);
            var stride = ((width * 3) + 3) & ~3;
            const int headerSize = 14 + 40;
            var bytes = new byte[headerSize + (stride * height)];
            using var writer = new BinaryWriter(new MemoryStream(bytes));
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(bytes.Length);
            writer.Write(0);
            writer.Write(headerSize);
            writer.Write(40);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(0);
            writer.Write(stride * height);
            writer.Write((int)Math.Round(dpiX / 0.0254));
            writer.Write((int)Math.Round(dpiY / 0.0254));
            writer.Write(0);
            writer.Write(0);
            Array.Fill(bytes, (byte)0xFF, headerSize, bytes.Length - headerSize);
            return bytes;
        }
    }
}
