namespace ToneBurst.Core;

public class DistortionMode
{
    public bool Enabled { get; set; } = true;
    public double FreqRatio { get; set; } = 1.0;
    public double Q { get; set; } = 5.0;
    public double GainDb { get; set; } = 0.0;
    public double WindowCyc { get; set; } = 0.0;
    public double DelayCyc { get; set; } = 0.0;

    /// <summary>
    /// A mode at 0.01 dB gain or less counts as off even when Enabled is true.
    /// </summary>
    public bool IsActive => Enabled && GainDb > 0.01;

    public DistortionMode() { }

    public DistortionMode(bool enabled, double freqRatio, double q, double gainDb, double windowCyc, double delayCyc)
    {
        Enabled = enabled;
        FreqRatio = freqRatio;
        Q = q;
        GainDb = gainDb;
        WindowCyc = windowCyc;
        DelayCyc = delayCyc;
    }
}

// ============================================================================
// Burst DSP: generation, distortion, writing, and pink noise
// ============================================================================
public static class BurstDSP
{
    /// <summary>
    /// Generates a clean 4-cycle burst (sine with Blackman window) at given frequency.
    /// </summary>
    public static double[] GenerateCleanBurst(double freq, int sr)
    {
        // The length covers four periods. At 96 kHz, 1 kHz gives 384 samples and 20 kHz gives
        // about 19 samples.
        int burstSamples = (int)Math.Round(sr * 4.0 / freq);

        double twoPi = 2.0 * Math.PI;

        double[] burst = new double[burstSamples];
        for (int n = 0; n < burstSamples; n++)
        {
            // The window spans the whole burst length, so it reaches zero at both ends.
            double window = AudioConstants.BlackmanWindow(n, burstSamples);
            double sine = Math.Sin(twoPi * freq * n / sr);
            burst[n] = window * sine;
        }
        return burst;
    }

    /// <summary>
    /// Applies N-mode peaking EQ distortion to a clean burst.
    /// Each mode is a biquad peaking EQ with independent freq, Q, gain,
    /// and optional window/delay parameters in units of burst cycles.
    /// </summary>
    public static double[] ApplyDistortion(
        double[] cleanBurst, double burstFreq, int sr, DistortionMode[] modes, out int tailSamples)
    {
        const double twoPi = 2.0 * Math.PI;
        int burstLen = cleanBurst.Length;
        int halfBurst = burstLen / 2;
        double cycleLen = (double)sr / burstFreq;

        // Compute tail based on max (delay + window + ringing) across active modes
        double maxEvent = 0.0;
        foreach (var m in modes)
        {
            if (!m.IsActive) continue;
            // When no window is set, ringing is estimated as 2·Q cycles.
            double windowCyc = m.WindowCyc > 0 ? m.WindowCyc : m.Q * 2.0;
            double evEnd = m.DelayCyc + windowCyc + 1.0;
            if (evEnd > maxEvent) maxEvent = evEnd;
        }
        // The tail is the longest event plus 5 ms, with a minimum of 20 ms (1920 samples at 96
        // kHz). One extra cycle is added to each event.
        tailSamples = (int)(maxEvent * cycleLen) + (int)(sr * 0.005);
        if (tailSamples < (int)(sr * 0.02)) tailSamples = (int)(sr * 0.02);

        int totalOutLen = burstLen + tailSamples;

        // Input padding: the burst followed by zeros during the tail
        var x = new double[totalOutLen];
        Array.Copy(cleanBurst, x, burstLen);

        // Run each active mode independently and sum
        var y = new double[totalOutLen];

        foreach (var m in modes)
        {
            if (!m.IsActive) continue;

            double fHz = burstFreq * m.FreqRatio;
            double w0 = twoPi * fHz / sr;
            // The gain is divided by 40, not 20. The peaking filter splits the gain across its
            // zeros and poles, so amp is the square root of the linear gain.
            double amp = Math.Pow(10, m.GainDb / 40.0);
            double alpha = Math.Sin(w0) / (2.0 * m.Q);

            // 2nd-order peaking EQ (Audio EQ Cookbook)
            double c0 = 1.0 + alpha / amp;
            double b0 = (1.0 + alpha * amp) / c0;
            double b1 = (-2.0 * Math.Cos(w0)) / c0;
            double b2 = (1.0 - alpha * amp) / c0;
            double a1 = (-2.0 * Math.Cos(w0)) / c0;
            double a2 = (1.0 - alpha / amp) / c0;

            var filtered = new double[totalOutLen];

            // IIR biquad direct form I.
            double xn1 = 0.0, xn2 = 0.0, yn1 = 0.0, yn2 = 0.0;
            for (int n = 0; n < totalOutLen; n++)
            {
                double xn = x[n];
                double yn = b0 * xn + b1 * xn1 + b2 * xn2 - a1 * yn1 - a2 * yn2;
                filtered[n] = yn;
                xn2 = xn1; xn1 = xn;
                yn2 = yn1; yn1 = yn;
            }

            // affected = filtered - input: the distortion component produced by the filter
            var affected = new double[totalOutLen];
            for (int n = 0; n < totalOutLen; n++)
                affected[n] = filtered[n] - x[n];

            // The distortion has a build-up before it hits max strength
            int windowSamples = m.WindowCyc > 0 ? (int)(m.WindowCyc * cycleLen) : 0;
            // Blackman envelope over the first half of the burst
            // First half: burst window
            for (int n = 0; n < halfBurst; n++)
                affected[n] *= AudioConstants.BlackmanWindow(n, burstLen);

            // Second half: start from peak (already built up), cosine decay during window
            if (windowSamples > 0)
            {
                // The fade starts WindowCyc cycles after mid-burst and lasts one cycle, with a
                // minimum of 2 samples. After that the mode's contribution is zero.
                int windowStart = halfBurst + windowSamples;
                int maxFadeOut = (int)cycleLen;
                if (maxFadeOut < 2) maxFadeOut = 2;
                for (int n = windowStart; n < totalOutLen; n++)
                {
                    int decayN = n - windowStart;
                    if (decayN < maxFadeOut)
                    {
                        double decay = 0.5 * (1.0 + Math.Cos(Math.PI * decayN / maxFadeOut));
                        affected[n] *= decay;
                    }
                    else
                    {
                        affected[n] = 0.0;
                    }
                }
            }

            // Apply time delay (cycles -> samples), accumulate into output
            int delaySamples = (int)(m.DelayCyc * cycleLen);
            // A delay as long as the whole buffer or longer falls back to no delay, not to
            // silence.
            if (delaySamples > 0 && delaySamples < totalOutLen)
            {
                // Shift: y[n] += affected[n - delaySamples]
                for (int n = totalOutLen - 1; n >= 0; n--)
                {
                    int src = n - delaySamples;
                    y[n] += (src >= 0) ? affected[src] : 0.0;
                }
            }
            else
            {
                for (int n = 0; n < totalOutLen; n++)
                    y[n] += affected[n];
            }
        }

        // combine the input with the distortion calculations to ensure a full signal is present
        var distorted = new double[totalOutLen];
        for (int n = 0; n < totalOutLen; n++)
            distorted[n] = x[n] + y[n];

        // Normalize entire output to prevent clipping (preserves absolute peak)
        double maxAbs = 0.0;
        for (int n = 0; n < totalOutLen; n++)
        {
            double abs = Math.Abs(distorted[n]);
            if (abs > maxAbs) maxAbs = abs;
        }
        // The result has a peak of exactly 1, whatever the mode gains are. All-zero output is left
        // unchanged.
        if (maxAbs > 0)
        {
            for (int n = 0; n < totalOutLen; n++)
                distorted[n] /= maxAbs;
        }

        return distorted;
    }

    /// <summary>
    /// Writes a burst (normalized to [-1,1]) into a signal buffer at given offset,
    /// scaled by peak amplitude.
    /// </summary>
    public static void WriteBurst(int[] signal, int offset, double[] burst, long peakAmplitude)
    {
        for (int n = 0; n < burst.Length; n++)
        {
            int pos = offset + n;
            // Samples outside the buffer are dropped. This overwrites whatever was already there
            // instead of adding to it.
            if (pos >= 0 && pos < signal.Length)
                signal[pos] = (int)Math.Round(burst[n] * peakAmplitude);
        }
    }

    /// <summary>
    /// Adds -noiseDb dB of pink noise to the signal buffer (pole filter bank
    /// + Gaussian excitation). A fixed seed makes the noise reproducible.
    /// </summary>
    public static void AddPinkNoise(int[] signal, long peakAmplitude, double noiseDb, int seed = 12345)
    {
        if (noiseDb <= 0) return;

        double noiseLin = Math.Pow(10.0, -noiseDb / 20.0);
        double noiseAmp = peakAmplitude * noiseLin;

        var rng = new Random(seed);

        double twoPi = 2.0 * Math.PI;

        // Pole state
        double b0 = 0.0, b1 = 0.0, b2 = 0.0, b3 = 0.0, b4 = 0.0, b5 = 0.0, wz = 0.0;

        for (int i = 0; i < signal.Length; i++)
        {
            // The lower bound keeps Log away from zero in the Box–Muller step.
            double u1 = Math.Max(rng.NextDouble(), 1e-10);
            double u2 = rng.NextDouble();

            double g = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(twoPi * u2);

            // Pole filter updates
            b0 = 0.99886 * b0 + g * 0.0555179;
            b1 = 0.99332 * b1 + g * 0.0750759;
            b2 = 0.969 * b2 + g * 0.1538520;
            b3 = 0.8665 * b3 + g * 0.3104856;
            b4 = 0.55 * b4 + g * 0.5329522;
            b5 = -0.7616 * b5 - g * 0.0168980;

            double raw = b0 + b1 + b2 + b3 + b4 + b5 + wz + g * 0.5362;
            wz = g * 0.1159260;

            // Scale: raw * 0.11 * noiseAmp
            raw *= 0.11;
            // The result is clamped to the signed 24-bit range, so loud noise clips instead of
            // wrapping.
            signal[i] = Math.Clamp((int)Math.Round(signal[i] + raw * noiseAmp), -8388608, 8388607);
        }
    }

    /// <summary>
    /// Creates the default distortion modes.
    /// </summary>
    public static DistortionMode[] CreateDefaultModes()
    {
        // The arguments are enabled, freqRatio, Q, gainDb, windowCyc and delayCyc. The last two
        // modes are off by default.
        return
        [
            new DistortionMode(true,  1.00, 5.0,  14.0,  0.0,  0.0),
            new DistortionMode(true,  1.03, 10.0, 11.0,  12.0, 1.2),
            new DistortionMode(true,  1.05, 12.0, 10.0,  14.0, 1.5),
            new DistortionMode(true,  1.07, 14.0, 9.0,   16.0, 1.8),
            new DistortionMode(false, 1.09, 16.0, 8.0,   18.0, 2.1),
            new DistortionMode(false, 1.11, 18.0, 7.0,   20.0, 2.4),
        ];
    }

}
