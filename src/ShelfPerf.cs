/*
 * Times shelf effects while On is set. Callers bracket work with Begin and End, and End adds the
 * time to the current frame's total. Tick, called regularly, folds in the open frame, logs the
 * average and worst frame every ten seconds of unscaled time, then resets. Setup and Build log
 * one-off figures through ShelfEnv.Log, and all logging is skipped while that is null.
 */
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace ExtraShopItems
{
    // Optional timing of the shelf effects, summed per frame and reported every few seconds.
    static class ShelfPerf
    {
        internal static bool On;
        const float Every = 10f;

        static long _thisFrame;
        static long _sum;
        static long _worst;
        static int _frames;
        static float _next;
        static int _frame = -1;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static long Begin()
        {
            // Returning 0 when off tells End there is nothing to record.
            if (!On) return 0L;
            return Stopwatch.GetTimestamp();
        }

        internal static void End(long t0)
        {
            if (t0 == 0L) return;
            long spent = Stopwatch.GetTimestamp() - t0;
            int frame = Time.frameCount;
            // The first End in a new frame folds the previous frame's total into the sum and the
            // worst.
            if (frame != _frame)
            {
                Close();
                _frame = frame;
            }
            _thisFrame += spent;
        }

        static void Close()
        {
            // _frame is -1 when no frame is open, so there is nothing to fold in.
            if (_frame < 0) return;
            _sum += _thisFrame;
            if (_thisFrame > _worst) _worst = _thisFrame;
            _frames++;
            _thisFrame = 0L;
        }

        internal static void Tick()
        {
            if (!On || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Every;
            Close();
            // Reset so the next End opens a fresh frame instead of folding into the one just
            // closed.
            _frame = -1;
            if (_frames > 0)
                ShelfEnv.Log?.Invoke("[PERF] shelf effects: " + Ms((double)_sum / _frames) + " ms per frame on average, worst frame " + Ms(_worst) + " ms (" + _frames.ToString() + " frames, " + ShelfYard.Live.Count.ToString() + " shelf/shelves)");
            _sum = 0L;
            _worst = 0L;
            _frames = 0;
        }

        internal static void Setup(string who, double rulesMs, double shelvesMs, int shelves)
        {
            ShelfEnv.Log?.Invoke("[PERF] shop setup (" + who + "): item rules " + rulesMs.ToString("0.00", Inv) + " ms, " + shelves.ToString() + " shelf/shelves built in " + shelvesMs.ToString("0.00", Inv) + " ms");
        }

        internal static void Build(string what, long t0)
        {
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;
            ShelfEnv.Log?.Invoke("[PERF] " + what + ": " + ms.ToString("0.00", Inv) + " ms");
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds, shown to three decimals.
        /// </summary>
        static string Ms(double ticks)
        {
            return (ticks * 1000d / Stopwatch.Frequency).ToString("0.000", Inv);
        }
    }
}
