using System;
using System.Collections.Generic;

namespace ALROLIA.Core
{
    /// <summary>
    /// Traffic, loss and round-trip figures over a recent window; AdaptiveBitrateController reads
    /// them each tick. Called from the receive loop, the UDP loop and the ping timer at once.
    /// </summary>
    public class FrameStats
    {
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);
        // RTT is averaged over the last few pings, so one slow reply does not read as overload.
        private const int RttSamples = 5;

        private readonly object _lock = new object();
        private readonly Queue<(DateTime At, int Bytes)> _sent = new Queue<(DateTime, int)>();
        private readonly Queue<DateTime> _dropped = new Queue<DateTime>();
        private readonly Queue<double> _rtts = new Queue<double>();

        public void RecordSent(int bytes)
        {
            lock (_lock)
            {
                _sent.Enqueue((DateTime.UtcNow, bytes));
                Trim(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// The controller paces the sending side only, so what arrives is not part of its figures.
        /// </summary>
        public void RecordReceived(int bytes)
        {
        }

        public void RecordDropped()
        {
            lock (_lock)
            {
                _dropped.Enqueue(DateTime.UtcNow);
                Trim(DateTime.UtcNow);
            }
        }

        public void RecordRtt(double ms)
        {
            lock (_lock)
            {
                _rtts.Enqueue(ms);
                while (_rtts.Count > RttSamples) _rtts.Dequeue();
            }
        }

        /// <summary>Mean of the last few round trips; 0 before the first pong.</summary>
        public double AverageRttMs
        {
            get { lock (_lock) { return _rtts.Count == 0 ? 0 : _rtts.Average(); } }
        }

        /// <summary>Kilobits per second sent over the window.</summary>
        public double CurrentBitrateKbps
        {
            get
            {
                lock (_lock)
                {
                    Trim(DateTime.UtcNow);
                    long bytes = 0;
                    foreach (var s in _sent) bytes += s.Bytes;
                    return bytes * 8 / 1000.0 / Window.TotalSeconds;
                }
            }
        }

        /// <summary>Frames dropped within the window.</summary>
        public int RecentFramesDropped
        {
            get { lock (_lock) { Trim(DateTime.UtcNow); return _dropped.Count; } }
        }

        private void Trim(DateTime now)
        {
            while (_sent.Count > 0 && now - _sent.Peek().At > Window) _sent.Dequeue();
            while (_dropped.Count > 0 && now - _dropped.Peek() > Window) _dropped.Dequeue();
        }
    }
}
