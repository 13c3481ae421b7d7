using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Threading;

namespace ALROLIA.Core
{
    /// <summary>
    /// Screen capturing interface
    /// </summary>
    public interface IScreenCapturer : IDisposable
    {
        // Compression quality
        long CompressionQuality { get; set; }

        // Grayscale mode
        bool IsGrayscale { get; set; }

        // Capture methods
        byte[] GetScreenBytes();
        /// <summary>
        /// Changed regions only, unlike GetScreenBytes which returns the whole frame.
        /// </summary>
        List<byte[]> GetChangedChunks();

        // Hardware acceleration
        bool IsHardwareAccelerated { get; }

        // Multi-monitor support
        int MonitorIndex { get; }
        /// <summary>
        /// Area of the monitor selected by SetMonitor; MonitorIndex should match it.
        /// </summary>
        Rectangle CaptureBounds { get; }
        void SetMonitor(int index);
    }

    /// <summary>
    /// Video decoding interface
    /// </summary>
    public interface IVideoDecoder : IDisposable
    {
        string CodecName { get; }
        /// <summary>
        /// Takes bytes from the matching encoder's EncodeFrame; the caller owns and disposes the
        /// returned Bitmap.
        /// </summary>
        Bitmap DecodeFrame(byte[] data);
    }

    /// <summary>
    /// Monitor information
    /// </summary>
    public struct MonitorInfo
    {
        /// <summary>
        /// Index is the value passed to SetMonitor and sent in MonitorSelect.
        /// </summary>
        public int Index;
        public string Name;
        public int Width;
        public int Height;
        public bool IsPrimary;
    }
}
