/*
 * Treats JPEG as a video codec in which every frame is a complete, independent image, so no frame
 * depends on an earlier one and IsStreamingCodec is false. The encoder finds the installed JPEG
 * encoder by format GUID and saves the bitmap at the current Quality into a memory stream. The
 * decoder reads the bytes back into a new Bitmap. Initialize only records the frame size, and
 * neither class holds anything that Dispose must release.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ALROLIA.Core
{
    /// <summary>Every frame a standalone JPEG, the same bytes ScreenCapturer produces.</summary>
    public class JpegVideoEncoder : IVideoEncoder
    {
        public string CodecName => "JPEG";
        /// <summary>
        /// JPEG quality from 0 to 100, read on every EncodeFrame, so a change applies from the next
        /// frame.
        /// </summary>
        public int Quality { get; set; } = 65;
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool IsStreamingCodec => false;

        public bool Initialize(int width, int height)
        {
            Width = width;
            Height = height;
            return true;
        }

        public byte[] EncodeFrame(Bitmap frame)
        {
            var codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Quality);
            using var ms = new MemoryStream();
            frame.Save(ms, codec, ep);
            return ms.ToArray();
        }

        public void Dispose() { }
    }

    public class JpegVideoDecoder : IVideoDecoder
    {
        public string CodecName => "JPEG";

        /// <summary>Null for bytes that are not an image.</summary>
        public Bitmap DecodeFrame(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            try
            {
                using var ms = new MemoryStream(data);
                using var img = Image.FromStream(ms);
                // Copied so the bitmap outlives the stream it was read from.
                return new Bitmap(img);
            }
            catch (ArgumentException) { return null; }
        }

        public void Dispose() { }
    }
}
