namespace ToneBurst.Core;

public static class FastFFT
{
    /// <summary>
    /// 2^18 points; this must match bits = 18 in the bit-reversal below. Input longer than this is
    /// truncated, and shorter input is zero-padded.
    /// </summary>
    private const int FftSize = 262144;

    /// <summary>
    /// Detects the dominant frequency in a PCM signal using a 262,144-point radix-2 Fast Fourier Transform.
    /// </summary>
    /// <param name="samples">Mono PCM sequence buffer.</param>
    /// <param name="sampleRate">Sample rate in Hz (e.g., 96000).</param>
    /// <returns>Dominant frequency in Hz with sub-bin parabolic refinement.</returns>
    public static double DetectFrequency(int[] samples, int sampleRate)
    {
        if (samples == null || samples.Length == 0)
            return 1000.0;

        double[] real = new double[FftSize];
        double[] imag = new double[FftSize];

        int copyCount = samples.Length > FftSize ? FftSize : samples.Length;

        // Calculate DC offset mean within the analyzed boundaries
        double sum = 0;
        for (int i = 0; i < copyCount; i++)
            sum += samples[i];
        // The mean is taken only over the analyzed samples, so the DC removal matches the data
        // actually transformed.
        double mean = sum / copyCount;

        // Remove DC offset
        for (int i = 0; i < copyCount; i++)
            real[i] = samples[i] - mean;

        // === Bit-reversal reordering ===
        int bits = 18;
        for (int i = 0; i < FftSize; i++)
        {
            int j = 0;
            int x = i;
            for (int b = 0; b < bits; b++)
            {
                j = (j << 1) | (x & 1);
                x >>= 1;
            }
            if (j > i)
            {
                // Swap real and imaginary parts
                double tempR = real[i]; real[i] = real[j]; real[j] = tempR;
                double tempI = imag[i]; imag[i] = imag[j]; imag[j] = tempI;
            }
        }

        // === Butterfly FFT stages ===
        for (int len = 2; len <= FftSize; len <<= 1)
        {
            int half = len >> 1;
            double angle = -2.0 * Math.PI / len;
            double wlenR = Math.Cos(angle);
            double wlenI = Math.Sin(angle);

            double wCurR = 1.0;
            double wCurI = 0.0;

            for (int k = 0; k < half; k++)
            {
                for (int j = k; j < FftSize; j += len)
                {
                    int hIdx = j + half;
                    double tmpR = wCurR * real[hIdx] - wCurI * imag[hIdx];
                    double tmpI = wCurR * imag[hIdx] + wCurI * real[hIdx];

                    real[hIdx] = real[j] - tmpR;
                    imag[hIdx] = imag[j] - tmpI;
                    real[j] += tmpR;
                    imag[j] += tmpI;
                }

                double nextR = wCurR * wlenR - wCurI * wlenI;
                wCurI = wCurR * wlenI + wCurI * wlenR;
                wCurR = nextR;
            }
        }

        // Restrict search to positive frequencies (0 to Nyquist)
        // Skip low frequency bins under 20 Hz (reduces DC leakage impacts)
        int minBin = (int)((20.0 * FftSize) / sampleRate);
        // Starting at bin 2 at minimum keeps maxIndex - 1 valid for the interpolation. At 96 kHz,
        // 20 Hz maps to bin 54.
        if (minBin < 2) minBin = 2;

        double maxMag = 0.0;
        int maxIndex = minBin;

        // Search positive spectrum bound (FFT_SIZE / 2)
        for (int i = minBin; i < FftSize / 2 - 1; i++)
        {
            double mag = (real[i] * real[i] + imag[i] * imag[i]);
            if (mag > maxMag)
            {
                maxMag = mag;
                maxIndex = i;
            }
        }

        if (maxMag < 1e-20)
        {
            // An all-zero spectrum (for example constant input) returns a guess based on the input
            // length rather than a measured peak.
            return sampleRate * 4.0 / samples.Length; // Fallback estimate
        }

        // Three-point parabolic interpolation refinement
        double y1 = Math.Sqrt(real[maxIndex - 1] * real[maxIndex - 1] + imag[maxIndex - 1] * imag[maxIndex - 1]);
        double y2 = Math.Sqrt(maxMag);
        double y3 = Math.Sqrt(real[maxIndex + 1] * real[maxIndex + 1] + imag[maxIndex + 1] * imag[maxIndex + 1]);

        double interpOffset = 0.0;
        double denom = 2.0 * y2 - y1 - y3;
        if (denom > 1e-10 || denom < -1e-10)
        {
            // The parabolic vertex is clamped to ±0.5 bin so the refinement cannot move into a
            // neighbouring bin.
            interpOffset = 0.5 * (y3 - y1) / denom;
            if (interpOffset < -0.5)
                interpOffset = -0.5;
            else if (interpOffset > 0.5)
                interpOffset = 0.5;
        }

        // Bin to Hz: at 96 kHz one bin is about 0.366 Hz, so bin 2731.0 is roughly 1000.1 Hz.
        return (maxIndex + interpOffset) * sampleRate / FftSize;
    }
}
