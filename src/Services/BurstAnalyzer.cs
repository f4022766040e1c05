/*
 * Analyzes a recording laid out as BurstGenerator writes it: a six-digit DTMF header that encodes
 * the test frequency, a filtered PRN sync block, then the burst. It decodes the header, falling
 * back to an FFT estimate. It then correlates a regenerated PRN around the expected position to
 * find the burst and cuts a short window around it. Optionally it measures a noise floor from the
 * end of the file. Finally it builds a windowed reference burst and renders an ETC plot to SVG
 * and/or PNG, and all results travel in the returned BurstAnalyzeResult.
 */
using ToneBurst.Core;

namespace ToneBurst.Services;

public class BurstAnalyzeOptions
{
    public string InputPath { get; set; } = "";
    public double ThresholdDb { get; set; }
    public double HeadroomDb { get; set; } = 3.0;
    public int WindowPeriods { get; set; } = 16;
    public bool NoBurstOverlay { get; set; }
    public bool NoiseFloor { get; set; }
    public bool SetNoiseFloor { get; set; }
    public bool OutputSvg { get; set; }
    public bool OutputPng { get; set; }
    public string? OutputPath { get; set; }
    public bool EtcMarkers { get; set; } = false;
}

/// <summary>
/// Analyze fills this in. Samples holds the extracted window when sync is found and the whole file
/// otherwise, and NoiseFloorDb stays -96 unless a floor is measured.
/// </summary>
public class BurstAnalyzeResult
{
    public int[] Samples { get; set; } = Array.Empty<int>();
    public int SampleRate { get; set; } = AudioConstants.SampleRate;
    public int[]? ReferenceSamples { get; set; }
    public double Frequency { get; set; }
    public string FreqSource { get; set; } = "FFT Detected";
    public bool SyncFound { get; set; }
    public int PrnPosition { get; set; }
    public bool DtmfDecoded { get; set; }
    public int DtmfDecodedFreq { get; set; }
    public string OutputBaseName { get; set; } = "";
    public string DtmfBandUsed { get; set; } = "";
    public string DtmfDigits { get; set; } = "";
    public int OriginalSampleCount { get; set; }
    public int BurstStartSample { get; set; }
    public int ExtractedSamples { get; set; }
    public double NoiseFloorDb { get; set; } = -96.0;
    public double ThresholdDb { get; set; } = -40.0;
    public bool ThresholdFromNoise { get; set; }
    public bool ShowNoiseFloor { get; set; }
    public string SvgPath { get; set; } = "";
    public string PngPath { get; set; } = "";
}

public class BurstAnalyzer
{
    private readonly DirectoryManager _dirs;
    private readonly ILogger _log;

    public BurstAnalyzer(DirectoryManager dirs, ILogger log)
    {
        _dirs = dirs;
        _log = log;
    }

    public BurstAnalyzeResult Analyze(BurstAnalyzeOptions opts)
    {
        // Taking the threshold from the noise floor needs a measured floor, so this forces
        // NoiseFloor on, which also changes the caller's options object.
        if (opts.SetNoiseFloor)
            opts.NoiseFloor = true;

        long peakAmp = AudioConstants.GetPeakAmplitude(opts.HeadroomDb);

        var filePath = _dirs.ResolveInputPath(opts.InputPath);
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"Stimulus file not found: {filePath}");

        int[] allSamples = WavFile.Read(filePath, out var wavInfo);
        int sampleRate = wavInfo.SampleRate;
        int originalLen = allSamples.Length;

        var result = new BurstAnalyzeResult
        {
            SampleRate = sampleRate,
            OriginalSampleCount = originalLen,
            OutputBaseName = Path.GetFileNameWithoutExtension(opts.InputPath),
            ShowNoiseFloor = opts.NoiseFloor,
        };

        // --- Signal layout ---
        int burstSamples = (int)(sampleRate * 0.05);
        int silenceSamples = (int)(sampleRate * 0.025);
        int digitStep = burstSamples + silenceSamples; // 75 ms
        int prnSamples = (int)(sampleRate * 0.1);

        // These offsets mirror BurstGenerator: DTMF starts at 1 s, each digit takes a 50 ms tone
        // plus 25 ms of silence, and 1 s of silence follows both the header and the PRN.
        int dtmfGap = (int)(sampleRate * 1.0);
        int headerGap = (int)(sampleRate * 1.0);
        int dtmfStart = (int)(sampleRate * 1.0);

        // --- Decode DTMF ---
        var freqSetsAll = new (string Name, double[] Low, double[] High)[]
        {
            ("LOW",  new[] { 697d, 770d, 852d, 941d }, new[] { 1209d, 1336d, 1477d, 1633d }),
            ("MID",  new[] { 2800d, 3080d, 3400d, 3760d }, new[] { 4840d, 5340d, 5900d, 6530d }),
            ("HIGH", new[] { 7900d, 8700d, 9600d, 10600d }, new[] { 13700d, 15100d, 16700d, 18500d }),
        };
        // 3x4 DTMF grid: keypad key k in [0..9] maps to (lowIdx, highIdx).
        int[][] keypad = { new[]{3,1}, new[]{0,0}, new[]{0,1}, new[]{0,2},
                          new[]{1,0}, new[]{1,1}, new[]{1,2},
                          new[]{2,0}, new[]{2,1}, new[]{2,2} };

        // The winning band is the one with the largest summed energy among bands that decode to
        // six digits. A band is dropped if any window matches no keypad row or if the file ends
        // before the sixth window.
        double bestEnergy = 0;
        string dtmfDecoded = "";
        string dtmfBand = "";

        foreach (var (Name, Low, High) in freqSetsAll)
        {
            string sixKey = "";
            double totalEnergy = 0;

            // Digit w is read from its 50 ms tone at dtmfStart + w*75 ms, which skips the 25 ms of
            // silence.
            for (int w = 0; w < 6; w++)
            {
                int pos = dtmfStart + w * digitStep;
                if (pos + burstSamples > allSamples.Length) break;

                int lIdx = 0; double lPeak = 0;
                for (int f = 0; f < Low.Length; f++)
                {
                    double m = Goertzel(allSamples, pos, burstSamples, Low[f], sampleRate);
                    if (m > lPeak) { lPeak = m; lIdx = f; }
                }

                int hIdx = 0; double hPeak = 0;
                for (int f = 0; f < High.Length; f++)
                {
                    double m = Goertzel(allSamples, pos, burstSamples, High[f], sampleRate);
                    if (m > hPeak) { hPeak = m; hIdx = f; }
                }

                totalEnergy += lPeak + hPeak;

                for (int k = 0; k <= 9; k++)
                    if (keypad[k][0] == lIdx && keypad[k][1] == hIdx)
                    { sixKey += k.ToString(); break; }
            }

            if (sixKey.Length == 6 && totalEnergy > bestEnergy)
            {
                bestEnergy = totalEnergy;
                dtmfDecoded = sixKey;
                dtmfBand = Name;
            }
        }

        // Validate and output
        if (dtmfDecoded.Length == 6 && dtmfDecoded[0] == '1' &&
            int.TryParse(dtmfDecoded.Substring(1), out int decodedFreq) && decodedFreq > 0)
        {
            // A decode is accepted only when the first digit is 1 and the other five parse to a
            // positive integer, taken as the frequency in Hz; for example, "101000" gives 1000 Hz.
            // Otherwise Frequency falls back to the FFT estimate.
            result.DtmfDecoded = true;
            result.DtmfDecodedFreq = decodedFreq;
            result.DtmfBandUsed = dtmfBand;
            result.DtmfDigits = dtmfDecoded;
        }

        // --- Frequency: prefer DTMF, fallback to FFT ---
        if (result.DtmfDecoded && result.DtmfDecodedFreq > 0)
        {
            result.Frequency = result.DtmfDecodedFreq;
            result.FreqSource = "DTMF Auto-Decoded";
        }
        else
        {
            result.Frequency = FastFFT.DetectFrequency(allSamples, sampleRate);
            result.FreqSource = "FFT Detected";
        }

        // --- Find PRN sync ---
        double hpCutoff = Math.Min(2000.0, result.Frequency / 2.0);
        // The reference PRN is regenerated with the generator's length, rate and cutoff rule,
        // min(2000, f/2). From 4000 Hz upward the cutoff is 2000 Hz either way, but below that it
        // depends on the frequency just found.
        var prnRef = PrnSync.GenerateFiltered(prnSamples, sampleRate, hpCutoff);

        int dtmfLen = 6 * digitStep;
        // At 48000 Hz the expected start is 48000 + 6*3600 + 48000 = 117600. The search spans half
        // a second either side, clipped so that a full PRN window always fits.
        int expectedPrnStart = dtmfStart + dtmfLen + dtmfGap;
        int searchLow = Math.Max(0, expectedPrnStart - (int)(sampleRate * 0.5));
        int searchHigh = Math.Min(allSamples.Length - prnSamples, expectedPrnStart + (int)(sampleRate * 0.5));

        // Coarse scan (step 100)
        double bestCorr = 0;
        int prnAt = expectedPrnStart;
        // The coarse pass checks every 100th offset against every 10th PRN sample; taking the
        // absolute value lets an inverted recording still match.
        for (int pos = searchLow; pos < searchHigh; pos += 100)
        {
            double c = 0;
            for (int j = 0; j < prnSamples; j += 10)
                c += allSamples[pos + j] * prnRef[j];
            c = Math.Abs(c);
            if (c > bestCorr) { bestCorr = c; prnAt = pos; }
        }
        // Refine at ±200
        int innerStart = Math.Max(searchLow, prnAt - 200);
        int innerEnd = Math.Min(searchHigh, prnAt + 200);
        // The fine pass checks every offset within 200 samples of the coarse peak against every
        // 5th PRN sample. Because bestCorr carries over from the coarse pass, a fine offset
        // replaces prnAt only when its sum is larger.
        for (int pos = innerStart; pos < innerEnd; pos++)
        {
            double c = 0;
            for (int j = 0; j < prnSamples; j += 5)
                c += allSamples[pos + j] * prnRef[j];
            c = Math.Abs(c);
            if (c > bestCorr) { bestCorr = c; prnAt = pos; }
        }

        // Noise floor level
        double noiseFloorLevel = 0;
        // This is the mean absolute value of the first 1000 samples, which fall in the leading
        // silence of the generated layout, and it scales the sync test.
        int nScan = Math.Min(1000, allSamples.Length);
        for (int j = 0; j < nScan; j++)
            noiseFloorLevel += Math.Abs(allSamples[j]);
        noiseFloorLevel /= nScan;

        // Sync counts as found when the peak correlation exceeds a tenth of that mean times the
        // PRN length. Without sync, the whole file is kept for rendering.
        bool syncFound = bestCorr > noiseFloorLevel * prnSamples * 0.1;
        result.SyncFound = syncFound;
        result.PrnPosition = prnAt;

        if (syncFound)
        {
            // The burst follows the PRN after the 1 s header gap. The window keeps 500 samples
            // before it plus WindowPeriods periods of the test frequency; at 48000 Hz, 16 periods
            // and 1000 Hz, that is 500 + 768 = 1268 samples.
            int burstStart = prnAt + prnSamples + headerGap;
            int extractWindow = 500 + (int)Math.Round((double)sampleRate * opts.WindowPeriods / result.Frequency);

            result.BurstStartSample = burstStart;

            // Extract relative to burst start
            int extractStart = burstStart - 500;
            // The start is clamped at 0 and pulled back if the window would run past the end. A
            // file shorter than the window lands in the second branch with extractStart 0 and
            // keeps the whole file.
            extractStart = Math.Max(0, extractStart);
            if (extractStart + extractWindow > allSamples.Length)
                extractStart = Math.Max(0, allSamples.Length - extractWindow);

            if (extractStart >= 0 && extractStart + extractWindow <= allSamples.Length)
            {
                var extracted = new int[extractWindow];
                Array.Copy(allSamples, extractStart, extracted, 0, extractWindow);
                allSamples = extracted;
                result.ExtractedSamples = extractWindow;
            }
            else if (extractStart >= 0 && extractStart < allSamples.Length)
            {
                int remaining = allSamples.Length - extractStart;
                var extracted = new int[remaining];
                Array.Copy(allSamples, extractStart, extracted, 0, remaining);
                allSamples = extracted;
                result.ExtractedSamples = remaining;
            }
        }

        result.Samples = allSamples;

        // --- Noise floor ---
        if (opts.NoiseFloor)
        {
            // The file is read again because allSamples may now hold only the extracted window,
            // while the floor is measured against the whole recording.
            var origSamples = WavFile.Read(filePath, out _);
            double maxAbs = 0;
            for (int i = 0; i < origSamples.Length; i++)
            {
                double v = Math.Abs(origSamples[i]);
                if (v > maxAbs) maxAbs = v;
            }
            // The floor is the peak of the last 100 ms or the last 10% of the file, whichever is
            // shorter, and it needs more than 100 samples. A tail peak of one hundredth of the
            // file peak gives -40 dB.
            int endPortion = Math.Min((int)(sampleRate * 0.1), (int)(origSamples.Length * 0.1));
            int silenceStart = origSamples.Length - endPortion;
            if (silenceStart > 0 && endPortion > 100)
            {
                long maxNoise = 0;
                for (int i = silenceStart; i < origSamples.Length; i++)
                {
                    long av = Math.Abs(origSamples[i]);
                    if (av > maxNoise) maxNoise = av;
                }
                if (maxNoise > 0 && maxAbs > 0)
                    result.NoiseFloorDb = 20.0 * Math.Log10((double)maxNoise / maxAbs);
            }
        }

        // --- Threshold ---
        result.ThresholdDb = -40;
        // A positive ThresholdDb wins and is negated. Otherwise SetNoiseFloor uses the measured
        // floor rounded to whole dB, and if neither applies -40 dB stays.
        if (opts.ThresholdDb > 0)
            result.ThresholdDb = -opts.ThresholdDb;
        else if (opts.SetNoiseFloor && result.NoiseFloorDb > -96.0)
        {
            result.ThresholdDb = Math.Round(result.NoiseFloorDb, 0);
            result.ThresholdFromNoise = true;
        }

        // --- Generate reference burst for ETC overlay ---
        if (!opts.NoBurstOverlay)
        {
            // The reference is four Blackman-windowed periods (192 samples at 48000 Hz and 1000
            // Hz) placed at index 500, where extraction puts the recorded burst start. The array
            // has the same length as Samples so the two overlay.
            int periodSamples = (int)Math.Round((double)sampleRate * 4.0 / result.Frequency);
            int totalLen = allSamples.Length;
            var refSamples = new int[totalLen];

            double twoPi = 2.0 * Math.PI;
            int burstPos = 500;
            for (int i = 0; i < periodSamples && burstPos + i < totalLen; i++)
            {
                double window = AudioConstants.BlackmanWindow(i, periodSamples);
                double tone = Math.Sin(twoPi * result.Frequency * i / sampleRate);
                refSamples[burstPos + i] = (int)Math.Round(window * tone * peakAmp);
            }

            result.ReferenceSamples = refSamples;
        }

        // --- Console output ---
        _log.Info("");
        _log.Info($"Burst Analysis ({result.FreqSource})");
        _log.Info("==========================================");
        _log.Info($"  File            : {filePath}");
        _log.Info($"  Sample Rate     : {sampleRate} Hz");
        _log.Info($"  File Samples    : {originalLen} ({(double)originalLen / sampleRate * 1000:F1} ms)");

        if (syncFound)
            _log.Info($"  Sync Signal     : DETECTED at sample {prnAt} ({(double)prnAt / sampleRate * 1000:F1} ms)");
        else
            _log.Info("  Sync Signal     : Not found (analyzing entire file)");

        if (result.DtmfDecoded)
            _log.Info($"  DTMF Decoded    : {result.DtmfDecodedFreq} Hz [{result.DtmfBandUsed} band]");

        _log.Info($"  Test Frequency  : {result.Frequency:F2} Hz");

        if (syncFound && result.ExtractedSamples > 0)
        {
            _log.Info($"  Burst Location  : Sample {result.BurstStartSample} ({(double)result.BurstStartSample / sampleRate * 1000:F1} ms)");
            _log.Info($"  Analysis Window : {result.ExtractedSamples} samples ({(double)result.ExtractedSamples / sampleRate * 1000:F2} ms)");
        }

        _log.Info("");

        // --- Generate output files ---
        if (opts.OutputSvg || opts.OutputPng)
        {
            var baseName = result.OutputBaseName;
            // When OutputPath is given, the SVG path is that path with its extension swapped, and
            // the PNG path is then derived from the SVG path.
            var svgPath = opts.OutputPath != null
                ? Path.ChangeExtension(opts.OutputPath, ".svg")
                : _dirs.GetOutputPath(baseName, ".svg", OutputMode.Image);
            result.SvgPath = svgPath;
            var renderer = new SvgRenderer();
            var svgContent = renderer.RenderEtc(
                result.Samples, sampleRate, result.Frequency,
                result.ReferenceSamples, result.ThresholdDb,
                result.ShowNoiseFloor, result.NoiseFloorDb,
                result.ThresholdFromNoise, opts.EtcMarkers, _log);

            if (opts.OutputSvg)
            {
                File.WriteAllText(svgPath, svgContent);
                _log.Info("ETC SVG Generated");
                _log.Info("=================");
                _log.Info($"  File            : {svgPath}");
            }

            if (opts.OutputPng)
            {
                // The PNG is rendered from the SVG on disk, so a temporary SVG is written and
                // removed if SVG output was not asked for.
                if (!opts.OutputSvg) File.WriteAllText(svgPath, svgContent);
                var pngPath = Path.ChangeExtension(svgPath, ".png");
                result.PngPath = pngPath;
                SvgRenderer.SavePng(svgPath, pngPath);
                _log.Info("ETC PNG Generated");
                _log.Info("=================");
                _log.Info($"  File            : {pngPath}");
                if (!opts.OutputSvg) File.Delete(svgPath);
            }
            _log.Info("");
        }

        return result;
    }

    /// <summary>
    /// Returns the Goertzel power, the squared magnitude with no square root, over samples[start,
    /// start+length). Callers only compare values between tones and bands, and they check that the
    /// range fits.
    /// </summary>
    private static double Goertzel(int[] samples, int start, int length, double freq, int sampleRate)
    {
        // Use FFT-style Goertzel: k = N*freq/fs (non-rounded)
        double k = freq * length / sampleRate;
        double omega = 2.0 * Math.PI * k / length;
        double coeff = 2.0 * Math.Cos(omega);

        double s1 = 0, s0 = 0, s2;
        for (int i = 0; i < length; i++)
        {
            s2 = samples[start + i] + coeff * s1 - s0;
            s0 = s1; s1 = s2;
        }
        return s0 * s0 + s1 * s1 - coeff * s0 * s1;
    }
}
