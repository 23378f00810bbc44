// IpMixer — ITU-R BS.1770 K-weighted LUFS. Realtime-only reads.
//
// K-weighting = high-shelf (+4 dB @ 1681.97 Hz) then high-pass (38.14 Hz), run per channel,
// each stage an Audio EQ Cookbook biquad in Direct Form I
// (y = b0x + b1x1 + b2x2 − a1y1 − a2y2, coefficients normalised by a0).
// Stereo sum, channel gain G=1 (the "gains" for L/R are 1.0 in BS.1770), so
// L = −0.691 + 10·log10(z) with z the K-weighted mean-square of both channels pooled;
// no channel-gain term enters.
//
// Energy is gathered in 50 ms sub-blocks kept in a 3 s ring.
// Momentary = 400 ms ungated mean, short-term = 3 s ungated mean, both published every
// 50 ms sub-block.
// Integrated = a 400 ms gating block every 100 ms; absolute gate −70 LUFS, relative gate =
// mean of the blocks above the absolute gate + −10 LU. Internally −inf when nothing clears
// the gates.
// Published values are clamped to the −70 LUFS floor (−inf and NaN included).
//
// The meter only OBSERVES the buffers handed to Process; nothing is written back.
using System;
using System.Threading;

namespace ValdaRel.Mixer
{
    public sealed class LoudnessMeter
    {
        /// <summary>
        /// Fixed term of the BS.1770 formula; a mean-square of 1.0 reads −0.691 LUFS.
        /// </summary>
        private const double Offset = -0.691;            // BS.1770 L = Offset + 10·log10(z)
        /// <summary>
        /// Also the published floor: Publish clamps every reading, −inf and NaN included, up to
        /// this value.
        /// </summary>
        private const double AbsoluteGateLufs = -70.0;
        private const double RelativeGateLu = -10.0;     // integrated: ungated mean + this
        public const double LraGateLu = -20.0;          // EBU Tech 3342: LRA relative gate
        /// <summary>
        /// At 48 kHz a sub-block is 2400 samples, so 8 make 400 ms and 60 make 3 s.
        /// </summary>
        private const int SubBlockMs = 50;               // 50 ms mean-squares; 8 form 400 ms momentary,
        private const int MomentarySubBlocks = 8;        //   60 form 3 s short-term.
        /// <summary>
        /// Also the ring length, so the ring can only hold the short-term window and nothing
        /// longer.
        /// </summary>
        private const int ShortTermSubBlocks = 60;

        private readonly int _sampleRate;
        private readonly int _subBlockSamples;
        private readonly KFilter _kL, _kR;               // per-channel K-weighting cascade
        /// <summary>
        /// Indexed modulo 60; entries older than 3 s are overwritten, which bounds both the
        /// momentary and short-term windows.
        /// </summary>
        private readonly double[] _ring = new double[ShortTermSubBlocks]; // 50 ms mean-squares
        private int _ringPos;
        /// <summary>
        /// Counts up from Reset; WindowLufs compares it with the window length so a part-filled
        /// ring reads −inf instead of an average over zeros.
        /// </summary>
        private long _subBlocksSeen;                     // total 50 ms sub-blocks observed this run
        private double _accum;                           // sub-block K-weighted energy accumulator
        private int _accumCount;
        private int _sinceLastBlock;                     // sub-blocks since the last 400 ms gating block

        private sealed class KFilter                     // the +4 dB shelf + 38.14 Hz high-pass
        {
            // BS.1770-4 K-weighting: high-shelf (+4 dB) at 1681.97 Hz then a fixed
            // 38.1355 Hz high-pass.
            private const double ShelfF0 = 1681.974450955533;
            /// <summary>
            /// Passed through Biquad.HighShelf, which takes gainDb/40 for A, so this is the shelf's
            /// full gain in dB.
            /// </summary>
            private const double ShelfGainDb = 3.999843853973347;
            private const double ShelfQ = 0.7071752369554196;
            private const double HpF0 = 38.13547087602444;
            private const double HpQ = 0.5003270373238773;
            /// <summary>
            /// Order matters: the shelf runs first and the high-pass filters its output, the order
            /// used by MagnitudeDb.
            /// </summary>
            private readonly Biquad _shelf, _hp;                 // cascaded
            public KFilter(int sampleRate)
            {
                _shelf = Biquad.HighShelf(ShelfF0, sampleRate, ShelfQ, ShelfGainDb);
                _hp = Biquad.HighPass(HpF0, sampleRate, HpQ);
            }
            public void Reset() { _shelf.Reset(); _hp.Reset(); }
            /// <summary>
            /// Each KFilter holds its own state, so left and right need separate instances; sharing
            /// one would mix the histories.
            /// </summary>
            public double Process(double x) => _hp.Process(_shelf.Process(x));
            public static double MagnitudeDb(double f, int sampleRate)   // |H(f)| in dB for the cascade
            {
                // Builds fresh filters so that asking for a response never touches the running
                // filter state.
                var s = Biquad.HighShelf(ShelfF0, sampleRate, ShelfQ, ShelfGainDb);
                var h = Biquad.HighPass(HpF0, sampleRate, HpQ);
                // A product of magnitudes equals the cascade's magnitude, so one log covers both
                // stages. A zero magnitude gives −inf dB.
                return 20.0 * Math.Log10(s.Magnitude(f, sampleRate) * h.Magnitude(f, sampleRate));
            }
        }

        private sealed class Biquad
        {
            private double _b0, _b1, _b2, _a1, _a2;      // normalised by a0
            private double _x1, _x2, _y1, _y2;
            public void Reset() { _x1 = _x2 = _y1 = _y2 = 0.0; }
            // y = b0·x + b1·x1 + b2·x2 − a1·y1 − a2·y2 (Direct Form I)
            public double Process(double x)
            {
                var y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
                // Shifts the history after y is computed; doing it first would feed the current
                // sample back in as x1.
                _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
                return y;
            }
            // Audio EQ Cookbook high-shelf, normalised by a0.
            public static Biquad HighShelf(double f0, int fs, double q, double gainDb)
            {
                // The cookbook shelf uses amplitude A = 10^(dB/40), the square root of the linear
                // gain; +4 dB gives A ≈ 1.122.
                double A = Math.Pow(10.0, gainDb / 40.0);
                double w0 = 2.0 * Math.PI * f0 / fs;
                double cw = Math.Cos(w0), sw = Math.Sin(w0);
                double alpha = sw / (2.0 * q);
                double beta = 2.0 * Math.Sqrt(A) * alpha;
                double b0 = A * ((A + 1.0) + (A - 1.0) * cw + beta);
                double b1 = -2.0 * A * ((A - 1.0) + (A + 1.0) * cw);
                double b2 = A * ((A + 1.0) + (A - 1.0) * cw - beta);
                double a0 = (A + 1.0) - (A - 1.0) * cw + beta;
                double a1 = 2.0 * ((A - 1.0) - (A + 1.0) * cw);
                double a2 = (A + 1.0) - (A - 1.0) * cw - beta;
                // Process assumes a0 is 1, so every coefficient is divided by it here once.
                return Normalized(b0, b1, b2, a0, a1, a2);
            }

            // Cookbook high-pass, normalised by a0.
            public static Biquad HighPass(double f0, int fs, double q)
            {
                double w0 = 2.0 * Math.PI * f0 / fs;
                double cw = Math.Cos(w0), sw = Math.Sin(w0);
                double alpha = sw / (2.0 * q);
                double b0 = (1.0 + cw) / 2.0, b1 = -(1.0 + cw), b2 = (1.0 + cw) / 2.0;
                double a0 = 1.0 + alpha, a1 = -2.0 * cw, a2 = 1.0 - alpha;
                return Normalized(b0, b1, b2, a0, a1, a2);
            }

            // Divide every coefficient by a0.
            private static Biquad Normalized(double b0, double b1, double b2, double a0, double a1, double a2)
                => new Biquad
                {
                    _b0 = b0 / a0, _b1 = b1 / a0, _b2 = b2 / a0,
                    _a1 = a1 / a0, _a2 = a2 / a0
                };

            // |H(e^jω)| from the stored (a0-normalised) coefficients.
            public double Magnitude(double f, int fs)
            {
                double w = 2.0 * Math.PI * f / fs;
                double cw = Math.Cos(w), sw = Math.Sin(w);
                double c2w = Math.Cos(2.0 * w), s2w = Math.Sin(2.0 * w);
                double nRe = _b0 + _b1 * cw + _b2 * c2w;
                double nIm = -(_b1 * sw + _b2 * s2w);
                // The leading 1.0 is the normalised a0.
                double dRe = 1.0 + _a1 * cw + _a2 * c2w;
                double dIm = -(_a1 * sw + _a2 * s2w);
                double nm = Math.Sqrt(nRe * nRe + nIm * nIm);
                double dm = Math.Sqrt(dRe * dRe + dIm * dIm);
                // Returns 0 at a zero of the denominator instead of dividing by it.
                return dm == 0 ? 0.0 : nm / dm;
            }
        }

        public LoudnessMeter(int sampleRate)
        {
            _sampleRate = sampleRate;
            // Integer division floors the sample count: 44100 Hz gives 2205, and a rate below 20
            // Hz would give 0, hence the floor of 1.
            _subBlockSamples = Math.Max(1, sampleRate * SubBlockMs / 1000);
            _kL = new KFilter(sampleRate);
            _kR = new KFilter(sampleRate);
            // Reset also publishes the −70 floor, so the readers see a valid value before the
            // first sub-block.
            Reset();
        }

        /// <summary>Clear the measurement memory: windows, gating blocks, the K-filter
        /// state, and every published meter back to the floor.</summary>
        public void Reset()
        {
            Array.Clear(_ring);
            _ringPos = 0; _subBlocksSeen = 0;
            _accum = 0.0; _accumCount = 0;
            // The gating list would keep growing if this were skipped; Reset is the only place it
            // shrinks.
            _blockMeanSquares.Clear(); _sinceLastBlock = 0;
            _kL.Reset(); _kR.Reset();
            // Published as −inf and then clamped, so all three meters read −70 LUFS.
            Publish(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        }

        /// <summary>Feed one render buffer, per channel (planar). Realtime thread.</summary>
        public void Process(float[] left, float[] right, int frames)
        {
            // Sub-blocks are counted across calls, so a buffer size that does not divide 50 ms
            // still gives exact 50 ms boundaries.
            for (int n = 0; n < frames; n++)
            {
                // K-filters run per channel; the squared outputs are pooled per BS.1770.
                double zL = _kL.Process(left[n]);
                double zR = _kR.Process(right[n]);
                // Both channels add into one sum, yet the divisor below counts frames rather than
                // samples, so z is the sum of the two channels' mean-squares.
                _accum += zL * zL + zR * zR;
                // A partial sub-block carries over into the next call.
                if (++_accumCount < _subBlockSamples) continue;

                double ms = _accum / _subBlockSamples;          // 50 ms mean-square (both channels pooled)
                _accum = 0.0; _accumCount = 0;
                _ring[_ringPos] = ms;
                // _ringPos always points at the oldest slot, the one written next.
                _ringPos = (_ringPos + 1) % ShortTermSubBlocks;
                _subBlocksSeen++;

                UpdateWindows();
            }
        }

        // Published once per 50 ms sub-block; a new 400 ms gating block starts every
        // BlockStrideSubBlocks sub-blocks (100 ms).
        private const int BlockStrideSubBlocks = 2; // 2 sub-blocks per 100 ms

        private void UpdateWindows()
        {
            double momentary = WindowLufs(MomentarySubBlocks);
            double shortTerm = WindowLufs(ShortTermSubBlocks);

            // A new 400 ms block completes every 100 ms = every other sub-block: mean-square
            // over the last 8 sub-blocks, stored in double.
            if (++_sinceLastBlock >= BlockStrideSubBlocks && _subBlocksSeen >= MomentarySubBlocks)
            {
                _sinceLastBlock = 0;
                double ms = WindowMeanSquare(MomentarySubBlocks);
                // An all-zero block is dropped here; it could not pass the absolute gate anyway.
                if (ms > 0) _blockMeanSquares.Add(ms);
            }

            // Runs once per sub-block, and the integrated value scans every stored block, so the
            // cost grows with the length of the run.
            Publish(momentary, shortTerm, ComputeIntegrated());
        }

        // Mean-square of the most recent `n` available sub-blocks (ring buffer).
        private double WindowMeanSquare(int n)
        {
            // Clamped to the sub-blocks seen so far, which keeps the loop away from ring slots
            // that were never written.
            int have = (int)Math.Min(_subBlocksSeen, n);
            if (have <= 0) return 0.0;
            double sum = 0.0;
            for (int i = 1; i <= have; i++)
            {
                // Steps back from the newest entry, which sits at _ringPos − 1, wrapping around
                // the 60-slot ring.
                int idx = _ringPos - i; if (idx < 0) idx += ShortTermSubBlocks;
                sum += _ring[idx];
            }
            return sum / have;
        }

        // −inf until a full `n`-sub-block window has been observed.
        private double WindowLufs(int n) => _subBlocksSeen < n ? double.NegativeInfinity : ToLufs(WindowMeanSquare(n));

        // BS.1770-4 gate: drop blocks below the absolute floor, then drop those more than
        // 10 LU below the mean of the survivors, averaging the rest (linear, per block).
        // −inf while no block has cleared the gates.
        private double ComputeIntegrated()
        {
            if (_blockMeanSquares.Count == 0) return double.NegativeInfinity;

            double sum = 0.0; int count = 0;
            foreach (double ms in _blockMeanSquares)
                if (ToLufs(ms) > AbsoluteGateLufs) { sum += ms; count++; }
            if (count == 0) return double.NegativeInfinity;

            // The relative gate is computed on the linear mean and then converted: a mean of −20
            // LUFS puts the gate at −30.
            double gate = ToLufs(sum / count) + RelativeGateLu;

            sum = 0.0; count = 0;
            foreach (double ms in _blockMeanSquares)
            {
                double l = ToLufs(ms);
                // The absolute test is repeated, since the relative gate alone could let through
                // blocks at or below −70.
                if (l > AbsoluteGateLufs && l > gate) { sum += ms; count++; }
            }
            // The result is averaged in the energy domain, not in dB.
            return count == 0 ? double.NegativeInfinity : ToLufs(sum / count);
        }

        /// <summary>Mean-square → LUFS (Offset + 10·log10). Mean-square ≤ 0 → −inf.</summary>
        public static double ToLufs(double meanSquare) => meanSquare <= 0 ? double.NegativeInfinity : Offset + 10.0 * Math.Log10(meanSquare);

        private void Publish(double m, double s, double i)
        {
            // −inf and NaN are caught explicitly before the comparison, since NaN fails every
            // comparison.
            double Clamp(double v) => double.IsNegativeInfinity(v) || double.IsNaN(v) || v < AbsoluteGateLufs ? AbsoluteGateLufs : v;
            // Each value is narrowed to float and stored as int bits, so a reader never sees a
            // torn value. The three are written separately, so a reader may see a mix of two
            // sub-blocks.
            Interlocked.Exchange(ref _momentaryBits, BitConverter.SingleToInt32Bits((float)Clamp(m)));
            Interlocked.Exchange(ref _shortTermBits, BitConverter.SingleToInt32Bits((float)Clamp(s)));
            Interlocked.Exchange(ref _integratedBits, BitConverter.SingleToInt32Bits((float)Clamp(i)));
        }

        private volatile int _momentaryBits;
        private volatile int _shortTermBits;
        private volatile int _integratedBits;
        public double Momentary => BitConverter.Int32BitsToSingle(_momentaryBits);
        public double ShortTerm => BitConverter.Int32BitsToSingle(_shortTermBits);
        public double Integrated => BitConverter.Int32BitsToSingle(_integratedBits);

        // 400 ms gating-block mean-squares for the integrated value; cleared by Reset.
        private readonly System.Collections.Generic.List<double> _blockMeanSquares = new();
        // Exposed for the tap analysis: K-weighting gain at a frequency (dB).
        public static double KWeightingGainDb(double frequencyHz, int sampleRate)
            => KFilter.MagnitudeDb(frequencyHz, sampleRate);
    }
}
