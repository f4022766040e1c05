namespace ToneBurst.Core;

public static class HilbertTransform
{
    /// <summary>
    /// Computes the instantaneous envelope amplitude using an FIR Hilbert transform.
    /// Calculates the linear area above the threshold in milliseconds.
    /// </summary>
    /// <param name="samples">Raw mono PCM waveform samples.</param>
    /// <param name="sampleRate">Sample rate in Hz.</param>
    /// <param name="freq">Test center frequency in Hz.</param>
    /// <param name="thresholdDB">Envelope threshold level below peak in dB (e.g., -30.0).</param>
    /// <param name="linearArea">Outputs cumulative linear milliseconds area above peak threshold.</param>
    /// <param name="peakIndex">Outputs sample offset index of envelope peak.</param>
    /// <param name="areaStartIndex">Outputs index of envelope rise crossing threshold.</param>
    /// <param name="areaEndIndex">Outputs index of envelope decay crossing threshold.</param>
    /// <returns>Array of dB envelope values per sample index.</returns>
    public static double[] ComputeEnvelope(int[] samples, int sampleRate, double freq,
        double thresholdDB, out double linearArea, out int peakIndex,
        out int areaStartIndex, out int areaEndIndex)
    {
        int n = samples.Length;
        double[] envelope = new double[n];
        linearArea = 0.0;
        peakIndex = 0;
        areaStartIndex = 0;
        areaEndIndex = 0;

        if (n == 0) return envelope;

        // Filter size calculation (odd coefficient kernels)
        int period = Math.Max(1, (int)(sampleRate / freq));
        // The kernel spans at least eight periods, with a minimum of 255 taps per side; e.g. 1 kHz
        // at 96 kHz gives period 96, so halfSize is 768, which then becomes 769.
        int halfSize = Math.Max(255, period * 8);

        if (halfSize % 2 == 0) halfSize += 1; // Ensure odd filter length (delay-align kernel)

        // Local buffer with symmetrical zero-padding boundaries
        int[] localBuffer = new int[n + 2 * halfSize];
        // Zero padding of halfSize on each side lets every tap index stay in range at the edges
        // without bounds checks.
        Array.Copy(samples, 0, localBuffer, halfSize, n);

        // Mean baseline calculation
        double sum = 0;
        for (int i = 0; i < n; i++) sum += samples[i];
        double mean = sum / n;

        // Construct FIR coefficient set (windowed ideal Hilbert transform response)
        int[] coeffIdx = new int[halfSize * 2];
        double[] coeffVal = new double[halfSize * 2];
        int validCoeffs = 0;

        for (int i = -halfSize; i <= halfSize; i++)
        {
            // An ideal Hilbert response is zero at even offsets, so only odd taps are stored; this
            // halves the work in the inner loop.
            if (i == 0 || (i & 1) == 0) continue;

            // Ideal Hilbert impulse response: h[n] = 2/(pi * n)
            double ideal = 2.0 / (Math.PI * i);

            // Windowing function (Blackman window)
            double winAngle = (Math.PI * i) / halfSize;
            double window = 0.42 + 0.5 * Math.Cos(winAngle) + 0.08 * Math.Cos(2.0 * winAngle);

            coeffIdx[validCoeffs] = i;
            coeffVal[validCoeffs] = ideal * window;
            validCoeffs++;
        }

        var magnitude = new double[n];
        double globalPeakLinear = 0.0;

        for (int t = 0; t < n; t++)
        {
            int idx = t + halfSize;
            double q = 0.0;

            for (int k = 0; k < validCoeffs; k++)
            {
                // Padding zeros minus the mean become -mean, so near the edges the quadrature term
                // includes an offset from the padded region.
                q += (localBuffer[idx - coeffIdx[k]] - mean) * coeffVal[k];
            }

            double inPhase = samples[t] - mean;
            // The envelope is the magnitude of the analytic signal: the in-phase sample combined
            // with its Hilbert quadrature.
            magnitude[t] = Math.Sqrt(inPhase * inPhase + q * q);

            if (magnitude[t] > globalPeakLinear)
            {
                globalPeakLinear = magnitude[t];
                peakIndex = t;
            }
        }

        if (globalPeakLinear < 1e-10)
        {
            linearArea = 0.0;
            return envelope; // Zero signal
        }

        // Map threshold relative to peak (dB offset below peak, e.g., -30 dB => 0.0316 * peak)
        double thresholdLinear = Math.Pow(10.0, thresholdDB / 20.0);
        // e.g. a -30 dB threshold keeps values at or above about 3.16% of the peak.
        double thresholdValue = globalPeakLinear * thresholdLinear;

        // Scan area exact cross boundaries
        areaStartIndex = peakIndex;
        areaEndIndex = peakIndex;

        // Start and end indices bound only the contiguous region around the peak, while linearArea
        // below adds up every pair of samples above threshold anywhere in the signal.
        for (int i = peakIndex; i >= 0; i--)
        {
            if (magnitude[i] < thresholdValue) break;
            areaStartIndex = i;
        }

        for (int i = peakIndex; i < n; i++)
        {
            if (magnitude[i] < thresholdValue) break;
            areaEndIndex = i;
        }

        // Cumulative linear trapezoidal area integration (unit: linear ms)
        double deltaT = 1.0 / sampleRate; // time per sample (s)

        for (int i = 0; i < n - 1; i++)
        {
            if (magnitude[i] >= thresholdValue && magnitude[i + 1] >= thresholdValue)
            {
                double val1 = (magnitude[i] / globalPeakLinear) * 1000.0;     // Linear ratio scaled by 1000
                double val2 = (magnitude[i + 1] / globalPeakLinear) * 1000.0;

                // Each trapezoid uses the normalized level times 1000, multiplied by the step in
                // ms. A flat full-scale span of 1 ms therefore adds 1000.
                linearArea += 0.5 * (val1 + val2) * deltaT * 1000.0; // Trapezoid integration in ms
            }
        }

        // Save log10 envelope for visualization graphs
        for (int i = 0; i < n; i++)
        {
            if (magnitude[i] > 0.0 && globalPeakLinear > 0.0)
            {
                envelope[i] = 20.0 * Math.Log10(magnitude[i] / globalPeakLinear);
                // dB values are floored at -60 for plotting, and silent samples are set to -60 as
                // well.
                if (envelope[i] < -60.0)
                    envelope[i] = -60.0;
            }
            else
            {
                envelope[i] = -60.0;
            }
        }

        return envelope;
    }
}
