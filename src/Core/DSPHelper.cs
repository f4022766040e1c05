/*
 * Finds a known sync reference inside integer sample data by brute-force correlation, and
 * resamples audio and dB envelopes. FindPRN gives a coarse best offset on a stride. RefinePRN and
 * RefinePRNSubSample rescan a narrower range one sample at a time, and the sub-sample variant also
 * fits a parabola to the correlation values around the peak. GeneratePRN builds a reference, and
 * ExpectedCorrelation gives the score an aligned copy of it would reach. The envelope helpers take
 * dB values, interpolate in linear amplitude and clamp results to a dB floor.
 */
namespace ToneBurst.Core;

public static class DSPHelper
{
    /// <summary>
    /// Scores offsets searchStart, searchStart + step, and so on below searchEnd, by the absolute
    /// dot product of the samples with every sampleStep-th reference value, so an inverted copy
    /// scores as high as an upright one. Offsets where the reference would run past the end of
    /// samples are not scored. An empty range, or no score above zero, returns searchStart. The
    /// result lies on the stride grid only.
    /// </summary>
    public static int FindPRN(int[] samples, double[] reference, int searchStart, int searchEnd, int step, int sampleStep)
    {
        int refLen = reference.Length;
        if (searchStart < 0) searchStart = 0;
        if (searchEnd < searchStart) searchEnd = searchStart;
        if (refLen == 0) return searchStart;

        double maxCorr = 0;
        int bestStart = searchStart;

        for (int offset = searchStart; offset < searchEnd && (offset + refLen) <= samples.Length; offset += step)
        {
            double corr = 0;
            for (int i = 0; i < refLen; i += sampleStep)
                corr += samples[offset + i] * reference[i];

            corr = Math.Abs(corr);
            if (corr > maxCorr)
            {
                maxCorr = corr;
                bestStart = offset;
            }
        }

        return bestStart;
    }

    public static int RefinePRNSubSample(int[] samples, double[] reference, int searchStart, int searchEnd,
        int sampleStep, out double maxCorrelation, out double subSampleOffset,
        out double debugY0, out double debugY1, out double debugY2)
    {
        int refLen = reference.Length;

        maxCorrelation = 0;
        subSampleOffset = 0;
        debugY0 = 0; debugY1 = 0; debugY2 = 0;

        if (searchStart < 0) searchStart = 0;
        if (searchEnd < searchStart) searchEnd = searchStart;
        // Returns before scanning when the reference is empty or cannot fit even at searchStart,
        // leaving every out value at zero.
        if (refLen == 0 || (searchStart + refLen) > samples.Length)
            return searchStart;

        // Step 1: find peak position
        int bestPos = searchStart;
        int arrSize = searchEnd - searchStart + 1;
        if (arrSize <= 0) return searchStart;

        double[] corrArr = new double[arrSize];
        int idx = 0;

        for (int pos = searchStart; pos < searchEnd && (pos + refLen) <= samples.Length; pos++)
        {
            double corr = 0;
            for (int n = 0; n < refLen; n += sampleStep)
                corr += samples[pos + n] * reference[n];

            corr = Math.Abs(corr);
            if (idx < corrArr.Length)
                corrArr[idx] = corr;
            idx++;

            if (corr > maxCorrelation)
            {
                maxCorrelation = corr;
                bestPos = pos;
            }
        }

        // Step 2: parabolic interpolation
        int pkIdx = bestPos - searchStart;
        // The fit needs a scanned neighbour on each side of the peak, so a peak at the first or
        // last scanned position keeps a zero offset. idx counts only the positions actually
        // scanned, which excludes those cut off by the end of samples.
        if (pkIdx > 0 && pkIdx < (idx - 1))
        {
            double y0 = corrArr[pkIdx - 1];
            double y1 = corrArr[pkIdx];
            double y2 = corrArr[pkIdx + 1];
            debugY0 = y0; debugY1 = y1; debugY2 = y2;
            double denom = 2.0 * (y0 - 2.0 * y1 + y2);
            if (Math.Abs(denom) > 1e-10)
            {
                // Vertex of the parabola through the three scores, as a fraction of a sample from
                // bestPos. Example: y0 = 1, y1 = 3, y2 = 2 gives denom = -6 and offset 1/6, toward
                // the larger neighbour. A flat triple leaves the offset at zero, and the clamp
                // keeps it within half a sample.
                subSampleOffset = (y0 - y2) / denom;
                if (subSampleOffset < -0.5) subSampleOffset = -0.5;
                if (subSampleOffset > 0.5) subSampleOffset = 0.5;
            }
        }

        return bestPos;
    }

    /// <summary>
    /// Same one-sample scan without clamping the range or storing scores, so searchStart must
    /// already be non-negative because it is used directly as an index.
    /// </summary>
    public static int RefinePRN(int[] samples, double[] reference, int searchStart, int searchEnd,
        int sampleStep, out double maxCorrelation)
    {
        int refLen = reference.Length;

        maxCorrelation = 0;
        int bestPos = searchStart;

        for (int pos = searchStart; pos < searchEnd && (pos + refLen) <= samples.Length; pos++)
        {
            double corr = 0;
            for (int n = 0; n < refLen; n += sampleStep)
                corr += samples[pos + n] * reference[n];

            corr = Math.Abs(corr);
            if (corr > maxCorrelation)
            {
                maxCorrelation = corr;
                bestPos = pos;
            }
        }

        return bestPos;
    }

    /// <summary>
    /// Only raises the rate: equal or lower targets return a copy. Each output index maps back to
    /// input time; at 96 kHz to 768 kHz, i = 12 gives srcPos 1.5, srcIdx 1, frac 0.5, while i = 16
    /// lands on input sample 2 and copies it.
    /// </summary>
    public static int[] UpsampleAudio(int[] samples, int inputSR, int targetSR = 768000)
    {
        if (inputSR == targetSR)
            return (int[])samples.Clone();

        if (inputSR >= targetSR)
            return (int[])samples.Clone();

        // Sinc interpolation with Blackman-Harris window
        // Upsample ratio = targetSR / inputSR (e.g. 768000/96000 = 8)

        double ratio = (double)targetSR / inputSR;

        int outLength = (int)Math.Round(samples.Length * ratio);
        var result = new int[outLength];

        for (int i = 0; i < outLength; i++)
        {
            double srcPos = i / ratio;
            int srcIdx = (int)Math.Floor(srcPos);
            double frac = srcPos - srcIdx;

            // Handle exact integer positions
            if (frac < 1e-12 && srcIdx >= 0 && srcIdx < samples.Length)
            {
                result[i] = samples[srcIdx];
                continue;
            }

            // Windowed sinc interpolation
            double sum = 0;
            double norm = 0;
            int half = 32; // window half-width

            // 65 taps around the fractional position. Taps outside the input are skipped and the
            // sum is divided by the weight actually used, so a constant input stays constant even
            // near the ends.
            for (int k = -half; k <= half; k++)
            {
                int sidx = srcIdx + k;
                if (sidx >= 0 && sidx < samples.Length)
                {
                    double x = k - frac;
                    double sinc = Math.Abs(x) < 1e-12 ? 1.0 :
                        Math.Sin(Math.PI * x) / (Math.PI * x);
                    // Blackman-Harris window
                    double w = Math.PI * (k - frac + half) / half;
                    double blackmanHarris = 0.35875 - 0.48829 * Math.Cos(w)
                        + 0.14128 * Math.Cos(2 * w) - 0.01168 * Math.Cos(3 * w);
                    double weight = sinc * blackmanHarris;
                    sum += samples[sidx] * weight;
                    norm += weight;
                }
            }

            if (Math.Abs(norm) > 1e-10)
                result[i] = (int)Math.Round(sum / norm);
            else
                result[i] = 0;
        }

        return result;
    }

    /// <summary>
    /// Linear interpolation where ratio is input samples per output sample: ratio 2 halves the
    /// length and 0.5 doubles it. A position whose right neighbour is past the end takes the last
    /// sample, and positions beyond the end give zero.
    /// </summary>
    public static int[] Resample(int[] samples, double ratio)
    {
        int outLength = (int)Math.Round(samples.Length / ratio);
        var result = new int[outLength];

        for (int i = 0; i < outLength; i++)
        {
            double srcPos = i * ratio;
            int lo = (int)Math.Floor(srcPos);
            int hi = lo + 1;
            double frac = srcPos - lo;

            if (hi < samples.Length)
                result[i] = (int)Math.Round(
                    samples[lo] * (1.0 - frac) + samples[hi] * frac);
            else if (lo < samples.Length)
                result[i] = samples[lo];
            else
                result[i] = 0;
        }

        return result;
    }

    /// <summary>
    /// Each sine's amplitude is the square root of refFreq over its frequency, so power falls as
    /// 1/f: weight 1 at refFreq, 0.5 at four times refFreq. phases needs at least as many entries
    /// as frequencies. The sum is scaled so its largest magnitude is 1.
    /// </summary>
    public static double[] GeneratePRN(double[] frequencies, double[] phases,
        int numSamples, int sampleRate, double refFreq)
    {
        double[] signal = new double[numSamples];
        double maxVal = 0;
        double twoPi = 2.0 * Math.PI;

        for (int i = 0; i < numSamples; i++)
        {
            double t = (double)i / sampleRate;
            double sum = 0;
            for (int k = 0; k < frequencies.Length; k++)
            {
                double weight = Math.Sqrt(refFreq / frequencies[k]);
                sum += weight * Math.Sin(twoPi * frequencies[k] * t + phases[k]);
            }
            signal[i] = sum;
            if (Math.Abs(sum) > maxVal) maxVal = Math.Abs(sum);
        }

        // Normalize to [-1, 1]
        if (maxVal > 0)
        {
            for (int i = 0; i < numSamples; i++)
                signal[i] /= maxVal;
        }

        return signal;
    }

    /// <summary>
    /// The score the correlation scans reach when samples hold amplitude times the reference,
    /// exactly aligned: the same every-sampleStep-th sum over reference squared, times amplitude. A
    /// measured maxCorrelation can be compared with it using the same sampleStep.
    /// </summary>
    public static double ExpectedCorrelation(double[] reference, int sampleStep, double amplitude)
    {
        double energy = 0;
        for (int i = 0; i < reference.Length; i += sampleStep)
            energy += reference[i] * reference[i];
        return energy * amplitude;
    }

    /// <summary>
    /// Same parabola vertex as RefinePRNSubSample with numerator and denominator both negated,
    /// returned as an absolute index. Endpoints and flat triples return peakIdx. Example: 1, 3, 2
    /// around index 10 gives 10 + 1/6.
    /// </summary>
    public static double FindSubSamplePeak(double[] envelope, int peakIdx)
    {
        if (peakIdx <= 0 || peakIdx >= envelope.Length - 1)
            return peakIdx;

        double y0 = envelope[peakIdx - 1];
        double y1 = envelope[peakIdx];
        double y2 = envelope[peakIdx + 1];

        // Parabolic interpolation
        double denom = 2.0 * (2.0 * y1 - y0 - y2);
        if (Math.Abs(denom) < 1e-12)
            return peakIdx;

        double offset = (y2 - y0) / denom;
        offset = Math.Clamp(offset, -0.5, 0.5);
        return peakIdx + offset;
    }

    /// <summary>
    /// Moves a dB envelope right by shift: output i reads position i - shift. Example: shift 0.25
    /// gives idx = i - 1 and frac = 0.75. Whole-number shifts copy values and fill uncovered
    /// positions with floor.
    /// </summary>
    public static double[] FractionalShift(double[] envelope, double shift, double floor = -60.0)
    {
        int len = envelope.Length;
        double[] result = new double[len];

        for (int i = 0; i < len; i++)
        {
            // Shift envelope such that shifted peak is at integer index
            // For positive shift (peak moves right), sample at (i - shift), i.e. idx - frac
            double pos = i - shift;
            int idx = (int)Math.Floor(pos);
            double frac = pos - idx;

            if (Math.Abs(frac) < 1e-10)
            {
                result[i] = (idx >= 0 && idx < len) ? envelope[idx] : floor;
            }
            else
            {
                // Sinc interpolation with Blackman window — 8 taps each side
                double sum = 0;
                double norm = 0;
                int half = 8;

                for (int k = -half; k <= half; k++)
                {
                    int sidx = idx + k;
                    if (sidx >= 0 && sidx < len)
                    {
                        double x = k - frac;
                        double sinc = Math.Abs(x) < 1e-10 ? 1.0 :
                            Math.Sin(Math.PI * x) / (Math.PI * x);
                        double w = (x + half) / (2.0 * half);
                        double blackman = 0.42 - 0.5 * Math.Cos(2 * Math.PI * w)
                            + 0.08 * Math.Cos(4 * Math.PI * w);
                        double weight = sinc * blackman;
                        // Interpolating linear amplitude instead of dB means a deep dip pulls its
                        // neighbours down less than an average of dB values would.
                        double linVal = Math.Pow(10.0, envelope[sidx] / 20.0);
                        sum += linVal * weight;
                        norm += weight;
                    }
                }

                if (norm > 1e-10)
                {
                    double linResult = sum / norm;
                    result[i] = linResult > 1e-10
                        ? 20.0 * Math.Log10(linResult)
                        : floor;
                    if (result[i] < floor) result[i] = floor;
                }
                else
                {
                    result[i] = floor;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Original points keep their exact dB values at every factor-th output; points between are
    /// interpolated in linear amplitude over 33 taps. Example: factor 4, i = 6 gives origPos 1.5,
    /// idx 1, frac 0.5. Points after the last original use only the taps that exist.
    /// </summary>
    public static double[] OversampleEnvelope(double[] envelope, int factor, double floor = -60.0)
    {
        if (factor <= 1)
            return (double[])envelope.Clone();

        int origLen = envelope.Length;
        int newLen = origLen * factor;
        double[] result = new double[newLen];
        double floorLin = Math.Pow(10.0, floor / 20.0);

        // Precompute linear magnitudes
        double[] linEnv = new double[origLen];
        for (int i = 0; i < origLen; i++)
            linEnv[i] = Math.Pow(10.0, envelope[i] / 20.0);

        for (int i = 0; i < newLen; i++)
        {
            double origPos = (double)i / factor;
            int idx = (int)Math.Floor(origPos);
            double frac = origPos - idx;

            if (frac < 1e-12 && idx >= 0 && idx < origLen)
            {
                result[i] = envelope[idx];
                continue;
            }

            // Sinc interpolation with Blackman-Harris window — 16 taps each side
            double sum = 0;
            double norm = 0;
            int half = 16;

            for (int k = -half; k <= half; k++)
            {
                int sidx = idx + k;
                if (sidx >= 0 && sidx < origLen)
                {
                    double x = k - frac;
                    double sinc = Math.Abs(x) < 1e-12 ? 1.0 :
                        Math.Sin(Math.PI * x) / (Math.PI * x);
                    double w = Math.PI * (k - frac + half) / half;
                    double blackmanHarris = 0.35875 - 0.48829 * Math.Cos(w)
                        + 0.14128 * Math.Cos(2 * w) - 0.01168 * Math.Cos(3 * w);
                    double weight = sinc * blackmanHarris;
                    sum += linEnv[sidx] * weight;
                    norm += weight;
                }
            }

            if (norm > 1e-10)
            {
                double linResult = sum / norm;
                // With the default -60 dB floor, floorLin is 0.001, so results under 0.0005 go
                // straight to floor, and anything converting below floor is raised to it.
                result[i] = linResult > floorLin * 0.5
                    ? 20.0 * Math.Log10(linResult)
                    : floor;
                if (result[i] < floor) result[i] = floor;
            }
            else
            {
                result[i] = floor;
            }
        }

        return result;
    }
}
