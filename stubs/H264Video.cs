// Stand-ins for the FFmpeg H.264 encoder and decoder: FFmpeg 7, which they bind, is not on
// Debian 12, so both report themselves unavailable and VideoEncoderFactory falls back to JPEG.
// See README (stubs).
using System.Drawing;

namespace ALROLIA.Core
{
    public class H264VideoEncoder : IVideoEncoder
    {
        public static bool IsAvailable() => false;

        public string CodecName => "H264";
        public int Quality { get; set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsStreamingCodec => true;
        public bool Initialize(int width, int height) => false;
        public byte[] EncodeFrame(Bitmap frame) => null;
        public void Dispose() { }
    }

    public class H264VideoDecoder : IVideoDecoder
    {
        public string CodecName => "H264";
        public bool Initialize(int width, int height) => false;
        public Bitmap DecodeFrame(byte[] data) => null;
        public void Dispose() { }
    }
}
