namespace ToneBurst.Core;

/// <summary>
/// Central constants for the toneburst audio pipeline.
/// </summary>
public static class AudioConstants
{
    public const int SampleRate = 96000;
    public const int BitsPerSample = 24;
    public const int NumChannels = 1;
    public const int BytesPerSample = 3;
    public const long MaxAmplitude = 8388607L; // 2^23 - 1

    /// <summary>
    /// Returns peak amplitude for a given headroom dB below max.
    /// </summary>
    public static long GetPeakAmplitude(double headroomDb = 3.0)
        => (long)(MaxAmplitude * Math.Pow(10, -headroomDb / 20.0));

    /// <summary>
    /// Computes Blackman window for given length n.
    /// </summary>
    public static double BlackmanWindow(int n, int N)
    {
        // The clamp stops a one-sample window from dividing by zero.
        double denom = Math.Max(N - 1, 1);
        return A0 - A1 * Math.Cos(2 * Math.PI * n / denom)
                  + A2 * Math.Cos(4 * Math.PI * n / denom);
    }

    /// <summary>
    /// Blackman window coefficients.
    /// </summary>
    public const double A0 = 0.4265907136715391;
    public const double A1 = 0.4965606190885641;
    public const double A2 = 0.07684866723989682;
}
