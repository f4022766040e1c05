/*
 * Produces synchronization signals and finds them in recorded audio. Tone sets step by a twelfth
 * of an octave, with phases from a fixed-seed generator, and a 15-bit LFSR gives a ±1 sequence, so
 * each detector can rebuild exactly the reference its generator made. Detection correlates over at
 * most the first two seconds with DSPHelper, then refines within ten samples of the coarse hit. It
 * accepts the hit only if it beats a tenth of the expected correlation.
 */
namespace ToneBurst.Core;

public static class PrnSync
{
    /// <summary>Generates a high-pass filtered pseudo-random noise signal normalized to unit peak.</summary>
    public static double[] GenerateFiltered(int numSamples, int sampleRate, double cutoffHz)
    {
        // Clamping to 1..2000 Hz keeps tan(π·fc/fs) in the filter finite for any sample rate above
        // 4000 Hz; for example, 5000 becomes 2000.
        cutoffHz = Math.Min(2000.0, Math.Max(1.0, cutoffHz));
        double[] full = GenerateFullBandwidth(numSamples, sampleRate);
        double[] filtered = ApplyHighPass2Pole(full, sampleRate, cutoffHz);

        // Normalize peak to 1.0
        double peak = 0;
        for (int i = 0; i < filtered.Length; i++)
        {
            double abs = Math.Abs(filtered[i]);
            if (abs > peak) peak = abs;
        }

        // An empty or all-zero result is returned unscaled instead of being divided by zero.
        if (peak > 0.0)
        {
            for (int i = 0; i < filtered.Length; i++) filtered[i] /= peak;
        }

        return filtered;
    }

    private static double[] GenerateFullBandwidth(int numSamples, int sampleRate)
    {
        var freqs = new System.Collections.Generic.List<double>();
        double f = 100.0;
        double multiplier = Math.Pow(2.0, 1.0 / 12.0);

        // The condition 100·2^(n/12) ≤ 20000 holds for n = 0..91, which gives 92 tones.
        while (f <= 20000.0)
        {
            freqs.Add(f);
            f *= multiplier;
        }

        var phases = new double[freqs.Count];
        // The seed restarts at the same value on each call, so the phases, and with them the
        // signal, repeat exactly.
        long seed = 12345;
        for (int i = 0; i < freqs.Count; i++)
        {
            seed = (seed * 1103515245L + 12345L) & 2147483647L;
            phases[i] = (seed / 2147483647.0) * 2.0 * Math.PI;
        }

        return DSPHelper.GeneratePRN(freqs.ToArray(), phases, numSamples, sampleRate, freqs[0]);
    }

    private static double[] ApplyHighPass2Pole(double[] input, int sampleRate, double cutoffHz)
    {
        // This is a Butterworth high-pass made by bilinear transform, with K = tan(π·fc/fs) and
        // coefficients normalized by 1 + √2·K + K²; at fc 1000 Hz and fs 96000 Hz, K ≈ 0.0327.
        double tanTerm = Math.Tan(Math.PI * cutoffHz / sampleRate);
        double wc = tanTerm * tanTerm;
        double sqrt2 = Math.Sqrt(2.0);

        double a0 = 1.0 / (1.0 + sqrt2 * tanTerm + wc);
        double b0 = a0;
        double b1 = -2.0 * a0;
        double b2 = a0;
        double a1 = 2.0 * (wc - 1.0) * a0;
        double a2 = (1.0 - sqrt2 * tanTerm + wc) * a0;

        var output = new double[input.Length];
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;

        for (int i = 0; i < input.Length; i++)
        {
            double x0 = input[i];
            double y0 = b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            output[i] = y0;

            x2 = x1;
            x1 = x0;
            y2 = y1;
            y1 = y0;
        }

        return output;
    }

    /// <summary>Generates a 15-bit LFSR maximal-length test sequence.</summary>
    public static double[] GenerateLfsr(int numSamples)
    {
        var output = new double[numSamples];
        // The state starts as all ones. Each step outputs bit 0 as ±1, feeds bit 14 XOR bit 13
        // into bit 0 and masks the result to 15 bits, so 0x7FFF becomes 0x7FFE.
        int state = 0x7FFF;
        for (int i = 0; i < numSamples; i++)
        {
            output[i] = (state & 1) == 1 ? 1.0 : -1.0;
            int bit = ((state >> 14) ^ (state >> 13)) & 1;
            state = ((state << 1) | bit) & 0x7FFF;
        }
        double peak = 0.0;
        for (int i = 0; i < numSamples; i++) if (Math.Abs(output[i]) > peak) peak = Math.Abs(output[i]);
        if (peak > 0.0) for (int i = 0; i < numSamples; i++) output[i] /= peak;
        return output;
    }

    public static double[] GenerateBandLimited(int numSamples, int sampleRate,
        double freqStart = 100.0, double freqEnd = 20000.0)
    {
        freqStart = Math.Max(100.0, freqStart);
        freqEnd = Math.Min(20000.0, freqEnd);

        var freqs = new System.Collections.Generic.List<double>();
        double f = freqStart;
        double multiplier = Math.Pow(2.0, 1.0 / 12.0);

        while (f <= freqEnd)
        {
            freqs.Add(f);
            f *= multiplier;
        }

        // If clamping leaves the start above the end, the loop adds nothing and this single tone
        // still gives GeneratePRN one frequency; with freqStart 1000 the list instead holds 52
        // tones.
        if (freqs.Count == 0) freqs.Add(freqStart);

        var phases = new double[freqs.Count];
        long seed = 12345;
        for (int i = 0; i < freqs.Count; i++)
        {
            seed = (seed * 1103515245L + 12345L) & 2147483647L;
            phases[i] = (seed / 2147483647.0) * 2.0 * Math.PI;
        }

        return DSPHelper.GeneratePRN(freqs.ToArray(), phases, numSamples, sampleRate, freqs[0]);
    }

    /// <summary>
    /// Searches for the LFSR synchronization sequence; returns its sample index or -1.
    /// </summary>
    public static int DetectLfsr(int[] samples, int sampleRate, int prnDurationMs = 100, double peakAmplitude = 4194303.5)
    {
        // At 96000 Hz and 100 ms this is 9600 samples, and the window becomes min(192000,
        // samples.Length − 9600); a recording no longer than the reference returns -1.
        int numSamples = (int)(sampleRate * prnDurationMs / 1000.0);
        var prn = GenerateLfsr(numSamples);

        int searchWindow = Math.Min((int)(sampleRate * 2.0), samples.Length - numSamples);
        if (searchWindow <= 0) return -1;

        // Coarse sliding window correlation
        int coarseIndex = DSPHelper.FindPRN(samples, prn, 0, searchWindow, 10, 4);

        // Refine around the coarse match
        int refineStart = Math.Max(0, coarseIndex - 10);
        int refineEnd = Math.Min(searchWindow, coarseIndex + 10);

        int refinedIndex = DSPHelper.RefinePRN(samples, prn, refineStart, refineEnd, 2, out double maxCorr);

        // Accept only if the correlation exceeds 10% of the expected value
        double expectedCorr = DSPHelper.ExpectedCorrelation(prn, 2, peakAmplitude);
        if (maxCorr / expectedCorr > 0.1)
            return refinedIndex;

        return -1; // Not found
    }

    /// <summary>
    /// Searches a 100 ms 1/12-octave band-limited pseudo-random noise synchronization tone (from start to 20 kHz);
    /// returns its sample index or -1.
    /// </summary>
    public static int DetectBandLimited(int[] samples, int sampleRate, double freqStart = 100.0,
        double peakAmplitude = 4194303.5)
    {
        int prnDurationMs = 100;
        int numSamples = (int)(sampleRate * prnDurationMs / 1000.0);
        // The reference matches a signal made by GenerateBandLimited with the same freqStart and a
        // 20 kHz end.
        var prn = GenerateBandLimited(numSamples, sampleRate, freqStart, 20000.0);

        int searchWindow = Math.Min((int)(sampleRate * 2.0), samples.Length - numSamples);
        if (searchWindow <= 0) return -1;

        int coarseIndex = DSPHelper.FindPRN(samples, prn, 0, searchWindow, 10, 4);

        int refineStart = Math.Max(0, coarseIndex - 10);
        int refineEnd = Math.Min(searchWindow, coarseIndex + 10);

        // Only the integer index and maxCorr from the sub-sample refinement are kept.
        int refinedIndex = DSPHelper.RefinePRNSubSample(samples, prn, refineStart, refineEnd, 2,
            out double maxCorr, out _, out _, out _, out _);

        double expectedCorr = DSPHelper.ExpectedCorrelation(prn, 2, peakAmplitude);
        if (maxCorr / expectedCorr > 0.1)
            return refinedIndex;

        return -1;
    }
}
