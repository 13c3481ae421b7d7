using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace ALROLIA.Core
{
    /// <summary>
    /// Video encoder interface - supports both traditional JPEG and streaming H.264 codecs
    /// </summary>
    public interface IVideoEncoder : IDisposable
    {
        string CodecName { get; }
        int Quality { get; set; }
        int Width { get; }
        int Height { get; }
        bool Initialize(int width, int height);
        byte[] EncodeFrame(Bitmap frame);
        bool IsStreamingCodec { get; }
    }

    /// <summary>
    /// Factory for creating video encoders/decoders
    /// </summary>
    public static class VideoEncoderFactory
    {
        /// <summary>
        /// Create the H.264 encoder when available, falling back to JPEG otherwise.
        /// </summary>
        public static IVideoEncoder CreateEncoder(Action<string> logger = null)
        {
            try
            {
                // IsAvailable may throw; that path takes the JPEG fallback too.
                if (H264VideoEncoder.IsAvailable())
                {
                    logger?.Invoke("Using H.264 encoder (FFmpeg)");
                    return new H264VideoEncoder();
                }
            }
            catch (Exception ex)
            {
                logger?.Invoke($"H.264 init failed: {ex.Message}, falling back to JPEG");
            }

            logger?.Invoke("Using JPEG encoder (fallback)");
            return new JpegVideoEncoder();
        }

        /// <summary>
        /// Create a decoder for the named codec.
        /// </summary>
        public static IVideoDecoder CreateDecoder(string codecName, int width, int height, Action<string> logger = null)
        {
            // Any codec name other than exactly "H264", including null, gets a JPEG decoder.
            if (codecName == "H264")
            {
                var dec = new H264VideoDecoder();
                // Width and height are passed only to the H.264 decoder; the JPEG decoder takes
                // none.
                if (dec.Initialize(width, height))
                {
                    logger?.Invoke("Created H.264 decoder");
                    return dec;
                }
                // This fallback only works if the sender also sends JPEG frames.
                logger?.Invoke("H.264 decoder init failed, falling back to JPEG");
            }

            logger?.Invoke("Created JPEG decoder");
            return new JpegVideoDecoder();
        }
    }
}
