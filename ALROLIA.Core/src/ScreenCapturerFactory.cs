/*
 * Picks a capturer: the DXGI capturer when its availability check passes, otherwise the GDI
 * ScreenCapturer. An exception from the check or the constructor also falls back to GDI.
 */
using System;

namespace ALROLIA.Core
{
    public static class ScreenCapturerFactory
    {
        public static IScreenCapturer Create(Action<string> logger = null)
        {
            try
            {
                if (DxgiScreenCapturer.IsAvailable())
                {
                    logger?.Invoke("Using DXGI Desktop Duplication (GPU-accelerated)");
                    return new DxgiScreenCapturer();
                }
            }
            catch (Exception ex)
            {
                logger?.Invoke($"DXGI init failed: {ex.Message}, falling back to GDI");
            }

            logger?.Invoke("Using GDI fallback capturer");
            return new ScreenCapturer();
        }
    }
}
