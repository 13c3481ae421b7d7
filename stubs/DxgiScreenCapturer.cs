// Stand-in for the DXGI Desktop Duplication capturer, which needs a Windows GPU: it always
// reports itself absent, so ScreenCapturerFactory takes the GDI ScreenCapturer. See README (stubs).
using System.Drawing;

namespace ALROLIA.Core
{
    public class DxgiScreenCapturer : IScreenCapturer
    {
        public static bool IsAvailable() => false;

        public DxgiScreenCapturer() => throw new PlatformNotSupportedException("DXGI needs Windows.");

        public long CompressionQuality { get; set; }
        public bool IsGrayscale { get; set; }
        public bool IsHardwareAccelerated => true;
        public int MonitorIndex => 0;
        public Rectangle CaptureBounds => Rectangle.Empty;
        public byte[] GetScreenBytes() => null;
        public List<byte[]> GetChangedChunks() => null;
        public void SetMonitor(int index) { }
        public void Dispose() { }
    }
}
