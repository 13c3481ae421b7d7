using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ALROLIA.Core
{
    public class ScreenCapturer : IScreenCapturer
    {
        private ImageCodecInfo _jpegEncoder;
        private Bitmap _lastFrame = null;
        private int _monitorIndex;

        public bool IsGrayscale { get; set; } = false;
        public bool IsHardwareAccelerated => false;
        public int MonitorIndex => _monitorIndex;
        public Rectangle CaptureBounds => TargetBounds();

        /// <summary>
        /// With no index given, the primary monitor is captured.
        /// </summary>
        public ScreenCapturer() : this(Monitors.PrimaryIndex())
        {
        }

        // Chunk grid (4x4 = 16 tiles): each tile is compared against the
        // previously-sent reference, and only the tiles that differ are
        // JPEG-encoded and shipped. An idle desktop costs essentially
        // nothing; only moving content produces data, and only for the
        // tiles it actually touches.
        private const int ROWS = 4;
        private const int COLS = 4;

        public long CompressionQuality { get; set; } = 65L;

        public ScreenCapturer(int monitorIndex)
        {
            _monitorIndex = monitorIndex;
            _jpegEncoder = GetEncoder(ImageFormat.Jpeg);
        }

        /// Switches which monitor is captured. The reference frame belongs to the old monitor,
        /// so the next changed-chunks call resends a full frame.
        public void SetMonitor(int index)
        {
            _monitorIndex = index;
            // Dropping the reference makes GetChangedChunks return null, which triggers a full
            // frame.
            _lastFrame?.Dispose();
            _lastFrame = null;
        }

        /// Bounds of the captured monitor. Screens are enumerated on demand; an index that no
        /// longer exists falls back to the current primary screen.
        private Rectangle TargetBounds()
        {
            var screens = Screen.AllScreens;
            return _monitorIndex >= 0 && _monitorIndex < screens.Length
                ? screens[_monitorIndex].Bounds
                : Screen.PrimaryScreen.Bounds;
        }

        private EncoderParameters GetEncoderParams()
        {
            EncoderParameters ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, CompressionQuality);
            return ep;
        }

        public byte[] GetScreenBytes()
        {
            try
            {
                Rectangle bounds = TargetBounds();
                using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }

                    // In grayscale mode this is a new bitmap disposed at the end of the method.
                    // Otherwise it is the captured bitmap, disposed by the using block.
                    Bitmap targetBmp = IsGrayscale ? MakeGrayscale(bitmap) : bitmap;

                    _lastFrame?.Dispose();
                    // This is stored as a clone because the capture is disposed when the method
                    // returns. It becomes the reference that GetChangedChunks compares against.
                    _lastFrame = (Bitmap)targetBmp.Clone();

                    using (var ms = new MemoryStream())
                    {
                        targetBmp.Save(ms, _jpegEncoder, GetEncoderParams());
                        if (IsGrayscale) targetBmp.Dispose();
                        return ms.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// Compares the current screen against the last sent frame, tile by
        /// tile. Returns changed tiles as JPEG, each prefixed with its index.
        /// The first call (and any call after a resolution change or an error) returns
        /// null, which tells the host to send a full base frame. A return of
        /// an empty list means nothing changed this tick.
        public List<byte[]> GetChangedChunks()
        {
            var changedChunks = new List<byte[]>();
            Bitmap fullCapture = null, currentFrame = null;

            try
            {
                Rectangle bounds = TargetBounds();
                fullCapture = new Bitmap(bounds.Width, bounds.Height);
                using (Graphics g = Graphics.FromImage(fullCapture))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }

                currentFrame = IsGrayscale ? MakeGrayscale(fullCapture) : fullCapture;

                // No reference, or the resolution changed underneath us:
                // tell the caller to fall back to a full base frame.
                if (_lastFrame == null || _lastFrame.Width != currentFrame.Width || _lastFrame.Height != currentFrame.Height)
                {
                    if (currentFrame != fullCapture) currentFrame.Dispose();
                    fullCapture.Dispose();
                    return null;
                }

                // For example, at 1920x1080 each tile is 480x270. The last column and row take the
                // remainder: at 1366 wide the tiles are 341, 341, 341 and 343.
                int chunkW = bounds.Width / COLS;
                int chunkH = bounds.Height / ROWS;

                for (int row = 0; row < ROWS; row++)
                {
                    for (int col = 0; col < COLS; col++)
                    {
                        int x = col * chunkW;
                        int y = row * chunkH;

                        int w = (col == COLS - 1) ? (bounds.Width - x) : chunkW;
                        int h = (row == ROWS - 1) ? (bounds.Height - y) : chunkH;
                        Rectangle region = new Rectangle(x, y, w, h);

                        using (Bitmap cropCurrent = new Bitmap(w, h))
                        using (Bitmap cropLast = new Bitmap(w, h))
                        {
                            using (Graphics gCurrent = Graphics.FromImage(cropCurrent))
                            {
                                gCurrent.DrawImage(currentFrame, new Rectangle(0, 0, w, h), region, GraphicsUnit.Pixel);
                            }
                            using (Graphics gLast = Graphics.FromImage(cropLast))
                            {
                                gLast.DrawImage(_lastFrame, new Rectangle(0, 0, w, h), region, GraphicsUnit.Pixel);
                            }

                            if (AreBitmapsDifferent(cropCurrent, cropLast))
                            {
                                byte[] patchBytes = CompressBitmap(cropCurrent);

                                // Indexes run 0 to 15 in row-major order, so they fit in one byte.
                                byte chunkIndex = (byte)(row * COLS + col);
                                byte[] prefixedBytes = new byte[1 + patchBytes.Length];
                                prefixedBytes[0] = chunkIndex;
                                Array.Copy(patchBytes, 0, prefixedBytes, 1, patchBytes.Length);
                                changedChunks.Add(prefixedBytes);

                                // Only changed tiles are copied into the reference, so the
                                // reference always matches what the receiver last got.
                                using (Graphics gDraw = Graphics.FromImage(_lastFrame))
                                {
                                    gDraw.DrawImage(cropCurrent, x, y, w, h);
                                }
                            }
                        }
                    }
                }

                if (currentFrame != fullCapture) currentFrame.Dispose();
                fullCapture.Dispose();
            }
            catch
            {
                // Tiles drawn into the reference before the error were never sent, so the result
                // is null and a full frame is sent instead.
                currentFrame?.Dispose();
                fullCapture?.Dispose();
                return null;
            }

            return changedChunks;
        }

        private Bitmap MakeGrayscale(Bitmap original)
        {
            Bitmap newBitmap = new Bitmap(original.Width, original.Height);
            using (Graphics g = Graphics.FromImage(newBitmap))
            {
                // Every output channel gets the same weighted sum, 0.3 R + 0.59 G + 0.11 B. The
                // weights add up to 1, so white stays white.
                ColorMatrix colorMatrix = new ColorMatrix(new float[][]
                {
                    new float[] { 0.3f, 0.3f, 0.3f, 0, 0 },
                    new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
                    new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { 0, 0, 0, 0, 1 }
                });

                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(colorMatrix);
                    g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                                0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
                    return newBitmap;
                }
            }
        }

        private bool AreBitmapsDifferent(Bitmap b1, Bitmap b2)
        {
            // Both tiles are locked in the same 32bpp format and are the same size, so their byte
            // buffers line up one to one.
            BitmapData data1 = b1.LockBits(new Rectangle(0, 0, b1.Width, b1.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData data2 = b2.LockBits(new Rectangle(0, 0, b2.Width, b2.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                int bytes = Math.Abs(data1.Stride) * b1.Height;
                byte[] pixels1 = new byte[bytes];
                byte[] pixels2 = new byte[bytes];

                Marshal.Copy(data1.Scan0, pixels1, 0, bytes);
                Marshal.Copy(data2.Scan0, pixels2, 0, bytes);

                // Sampling the whole 4-byte pixel at every 40th byte (every 10th pixel) keeps the
                // per-tile comparison cheap while a change to any one channel still counts.
                const int checkStep = 40;
                // Only sampled pixels are compared. A change that touches none of them leaves the
                // tile unsent.
                for (int i = 0; i < bytes; i += checkStep)
                {
                    if (BitConverter.ToInt32(pixels1, i) != BitConverter.ToInt32(pixels2, i))
                        return true;
                }
                return false;
            }
            finally
            {
                b1.UnlockBits(data1);
                b2.UnlockBits(data2);
            }
        }

        private byte[] CompressBitmap(Bitmap bmp)
        {
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, _jpegEncoder, GetEncoderParams());
                return ms.ToArray();
            }
        }

        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        public void Dispose()
        {
            _lastFrame?.Dispose();
            _lastFrame = null;
        }
    }
}
