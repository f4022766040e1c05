/*
 * Reads a WAV file, decides whether it is a sweep or a burst recording, and passes a matching
 * options object to SweepAnalyzer or BurstAnalyzer, which resolves and reads the file again
 * itself. To classify the file, it estimates the background level from the first half second and
 * finds the first 10 ms window that rises well above it. At that point it decodes one dual-tone
 * digit in each of three frequency bands. Only a digit 2 from the strongest band selects the sweep
 * path.
 */
using ToneBurst.Core;

namespace ToneBurst.Services;

/// <summary>
/// Holds the options for both analysis paths. HeadroomDb, OutputSvg, OutputPng and NoBurstOverlay
/// are copied only to the burst options, and the Svg*, Png* and SweepY* settings only to the sweep
/// options; the rest go to both.
/// </summary>
public class AutoAnalyzeOptions
{
    public string InputPath { get; set; } = "";
    /// <summary>
    /// Given as a positive number; BurstAnalyzer negates a positive value, so the default 40
    /// becomes a -40 dB threshold.
    /// </summary>
    public double ThresholdDb { get; set; } = 40.0;
    public double HeadroomDb { get; set; } = 3.0;
    public int WindowPeriods { get; set; } = 16;
    public bool EtcMarkers { get; set; }
    public bool NoiseFloor { get; set; }
    public bool SetNoiseFloor { get; set; }
    public bool OutputSvg { get; set; } = true;
    public bool OutputPng { get; set; } = false;
    public bool NoBurstOverlay { get; set; }
    public bool SvgMini { get; set; }
    public bool SvgSweep { get; set; } = true;
    public bool SvgDiscrete { get; set; }
    public bool PngSweep { get; set; } = false;
    public bool PngMini { get; set; } = false;
    public bool PngDiscrete { get; set; } = false;
    public double SweepYMin { get; set; } = double.NaN;
    public double SweepYMax { get; set; } = double.NaN;
}

public class AutoAnalyzer
{
    private readonly DirectoryManager _dirs;
    private readonly ILogger _log;

    public AutoAnalyzer(DirectoryManager dirs, ILogger log)
    {
        _dirs = dirs;
        _log = log;
    }

    /// <summary>
    /// Returns the name of the path taken. The unresolved InputPath is forwarded, so the chosen
    /// analyzer resolves the path again on its own.
    /// </summary>
    public string Analyze(AutoAnalyzeOptions opts)
    {
        var inputPath = _dirs.ResolveInputPath(opts.InputPath);
        if (!File.Exists(inputPath))
            throw new FileNotFoundException("WAV file not found.", inputPath);

        var samples = WavFile.Read(inputPath, out var info);
        var sr = info.SampleRate;
        var wavType = DetectType(samples, sr);

        _log.Info($"Auto-detect: WAV type = {wavType.ToUpper()}");

        if (wavType == "sweep")
        {
            var sweepAna = new SweepAnalyzer(_dirs, _log);
            var sweepOpts = new SweepAnalyzeOptions
            {
                InputPath = opts.InputPath,
                ThresholdDb = opts.ThresholdDb,
                WindowPeriods = opts.WindowPeriods,
                EtcMarkers = opts.EtcMarkers,
                NoiseFloor = opts.NoiseFloor,
                SetNoiseFloor = opts.SetNoiseFloor,
                SvgSweep = opts.SvgSweep,
                SvgMini = opts.SvgMini,
                SvgDiscrete = opts.SvgDiscrete,
                PngSweep = opts.PngSweep,
                PngMini = opts.PngMini,
                PngDiscrete = opts.PngDiscrete,
                SweepYMin = opts.SweepYMin,
                SweepYMax = opts.SweepYMax,
            };
            sweepAna.Analyze(sweepOpts);
            return "sweep";
        }
        else
        {
            var burstAna = new BurstAnalyzer(_dirs, _log);
            var burstOpts = new BurstAnalyzeOptions
            {
                InputPath = opts.InputPath,
                ThresholdDb = opts.ThresholdDb,
                HeadroomDb = opts.HeadroomDb,
                WindowPeriods = opts.WindowPeriods,
                EtcMarkers = opts.EtcMarkers,
                NoiseFloor = opts.NoiseFloor,
                SetNoiseFloor = opts.SetNoiseFloor,
                OutputSvg = opts.OutputSvg,
                OutputPng = opts.OutputPng,
                NoBurstOverlay = opts.NoBurstOverlay,
            };
            burstAna.Analyze(burstOpts);
            return "burst";
        }
    }

    /// <summary>
    /// Returns "sweep" or "burst". Every outcome other than digit 2 yields "burst", including a
    /// file too short to hold a 50 ms window after the chosen start.
    /// </summary>
    private string DetectType(int[] samples, int sr)
    {
        int burstSamples = (int)(sr * 0.05);   // 50ms measurement burst
        int silenceSamples = (int)(sr * 0.025); // 25ms silence

        var freqSets = new (string Name, double[] Low, double[] High)[]
        {
            ("LOW",  new[] { 697d, 770d, 852d, 941d },       new[] { 1209d, 1336d, 1477d, 1633d }),
            ("MID",  new[] { 2800d, 3080d, 3400d, 3760d },   new[] { 4840d, 5340d, 5900d, 6530d }),
            ("HIGH", new[] { 7900d, 8700d, 9600d, 10600d },  new[] { 13700d, 15100d, 16700d, 18500d }),
        };

        // Row k gives the low-group and high-group tone indexes of keypad digit k, and digit 0
        // sits at (3,1). For example, lIdx 0 with hIdx 1 selects digit 2, which in the LOW band is
        // 697 Hz plus 1336 Hz.
        int[][] keypad = { new[]{3,1}, new[]{0,0}, new[]{0,1}, new[]{0,2},
                           new[]{1,0}, new[]{1,1}, new[]{1,2},
                           new[]{2,0}, new[]{2,1}, new[]{2,2} };
        // This is a 10 ms window: at 48000 Hz it is 480 samples, and the 50 ms burst is 2400
        // samples.
        int winSize = (int)(sr * 0.010);

        int searchLimit = Math.Min((int)(sr * 2.0), samples.Length - winSize);

        // Compute background RMS (silence at start)
        double bgRms = 0;
        int bgLen = Math.Min((int)(sr * 0.5), samples.Length - winSize);
        if (bgLen > 0)
        {
            double bgSum = 0; int bgCount = 0;
            for (int k = 0; k < bgLen; k += winSize)
            {
                double s = 0;
                for (int j = 0; j < winSize && k + j < samples.Length; j++)
                    s += (double)samples[k + j] * samples[k + j];
                // Each window adds its own RMS, so bgRms is the mean of the window RMS values
                // rather than the RMS of the whole stretch.
                bgSum += Math.Sqrt(s / winSize);
                bgCount++;
            }
            bgRms = bgCount > 0 ? bgSum / bgCount : 0;
        }
        // The onset must exceed ten times the background, with a floor of 50000 in sample units.
        // For example, a background of 2000 gives 20000, so 50000 applies.
        double threshold = Math.Max(bgRms * 10, 50000);

        int burstStart = -1;
        for (int pos = 0; pos < searchLimit; pos += winSize)
        {
            double rms = 0;
            for (int j = 0; j < winSize && pos + j < samples.Length; j++)
                rms += (double)samples[pos + j] * samples[pos + j];
            rms = Math.Sqrt(rms / winSize);
            if (rms > threshold) { burstStart = pos; break; }
        }
        // When no window in the first two seconds crosses the threshold, one second is assumed,
        // the same offset at which BurstGenerator starts its DTMF header.
        if (burstStart < 0) burstStart = (int)(sr * 1.0);

        if (burstStart + burstSamples > samples.Length)
            return "burst";

        // Check DTMF at the detected signal start
        int bestKey = -1;
        double bestBandScore = 0;

        // In each band the strongest of the four low tones and the strongest of the four high
        // tones are taken, and the band with the highest sum sets bestKey. If that pair matches no
        // keypad row, bestKey keeps the value from an earlier, weaker band.
        foreach (var (Name, Low, High) in freqSets)
        {
            int lIdx = 0; double lPeak = 0;
            for (int f = 0; f < Low.Length; f++)
            {
                double m = Goertzel(samples, burstStart, burstSamples, Low[f], sr);
                if (m > lPeak) { lPeak = m; lIdx = f; }
            }
            int hIdx = 0; double hPeak = 0;
            for (int f = 0; f < High.Length; f++)
            {
                double m = Goertzel(samples, burstStart, burstSamples, High[f], sr);
                if (m > hPeak) { hPeak = m; hIdx = f; }
            }

            double totalE = lPeak + hPeak;
            if (totalE > bestBandScore)
            {
                bestBandScore = totalE;
                for (int k = 0; k <= 9; k++)
                    if (keypad[k][0] == lIdx && keypad[k][1] == hIdx) { bestKey = k; break; }
            }
        }

        if (bestKey != 2) return "burst";
        return "sweep";
    }

    /// <summary>
    /// Returns the magnitude, the square root of the Goertzel power, at freq over samples[start,
    /// start+length); the caller has already checked that this range fits.
    /// </summary>
    private static double Goertzel(int[] samples, int start, int length, double freq, int sampleRate)
    {
        // The bin index is not rounded. At 96 kHz with 4800 samples, 697 Hz gives k = 34.85.
        double k = length * freq / sampleRate;
        double omega = 2.0 * Math.PI * k / length;
        double coeff = 2.0 * Math.Cos(omega);
        double s0 = 0, s1 = 0, s2;
        for (int i = 0; i < length; i++) { s2 = samples[start + i] + coeff * s1 - s0; s0 = s1; s1 = s2; }
        return Math.Sqrt(s1 * s1 + s0 * s0 - coeff * s1 * s0);
    }
}
