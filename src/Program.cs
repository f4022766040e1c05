using System;
using System.Windows;
using ToneBurst.Core;
using ToneBurst.Services;
using ToneBurst.UI;

namespace ToneBurst;

public class Program
{
    /// <summary>
    /// WPF requires the entry thread to be single-threaded apartment, or creating windows throws.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Running with no arguments starts the desktop window instead of the command line.
        if (args.Length == 0)
        {
#if WINDOWS
            // Launch GUI mode
            try
            {
                var app = new App();
                app.Run();
            }
            catch (Exception ex)
            {
                // GUI failures are shown in a dialog because no console is available to report
                // them; the exit code stays 0.
                System.Windows.MessageBox.Show(ex.ToString(), "ToneBurst Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
#else
            PrintUsage();
#endif
            return 0;
        }

        // CLI mode
        var log = new ConsoleLogger();
        // A null base lets the directory manager choose its own root; each message returned names
        // a directory it had to create.
        var dirs = new DirectoryManager(null);

        // Ensure directories exist
        foreach (var msg in dirs.EnsureDirectories())
            log.Info($"Created directory: {msg}");

        // Any exception escaping a command is reduced to its message and exit code 1.
        try
        {
            return DispatchCommand(args, dirs, log);
        }
        catch (Exception ex)
        {
            log.Error(ex.Message);
            return 1;
        }
    }

    private static int DispatchCommand(string[] args, DirectoryManager dirs, ILogger log)
    {
        // Leading dashes are stripped and case is ignored, so "-GenBurst", "--genburst" and
        // "genburst" all select the same command.
        var cmd = args[0].TrimStart('-').ToLowerInvariant();
        switch (cmd)
        {
            case "genburst":
            case "genburstfreq":
                return RunGenBurst(args, dirs, log);
            case "gensweep":
                return RunGenSweep(args, dirs, log);
            case "analyzeburst":
                return RunAnalyzeBurst(args, dirs, log);
            case "analyzesweep":
                return RunAnalyzeSweep(args, dirs, log);
            case "analyze":
                return RunAnalyze(args, dirs, log);
            case "compare":
                return RunCompare(args, dirs, log);
            case "help":
            case "?":
                PrintUsage();
                return 0;
            default:
                log.Error($"Unknown command: {args[0]}");
                PrintUsage();
                return 1;
        }
    }

    /// <summary>
    /// Expects the frequency as the second argument; options after it may appear in any order and
    /// unknown ones are ignored.
    /// </summary>
    private static int RunGenBurst(string[] args, DirectoryManager dirs, ILogger log)
    {
        var opts = new BurstGenerateOptions();
        if (args.Length < 2)
        {
            log.Error("Frequency is required. Usage: ToneBurst -genburst 1000 [-wav] [-svg] [-png]");
            return 1;
        }
        // Frequencies must lie strictly between 0 and 48000 Hz; non-numeric text, zero, negatives
        // and 48000 or above are all rejected with exit code 1.
        if (!double.TryParse(args[1], out double freq) || freq <= 0 || freq >= 48000)
        {
            log.Error($"Invalid frequency: {args[1]}. Must be between 0 and 48000 Hz.");
            return 1;
        }
        opts.Frequency = freq;

        for (int i = 2; i < args.Length; i++)
        {
            var arg = args[i].TrimStart('-').ToLowerInvariant();
            switch (arg)
            {
                case "wav":
                    opts.OutputWav = true;
                    break;
                case "svg":
                    opts.OutputSvg = true;
                    break;
                case "png":
                    opts.OutputPng = true;
                    break;
                case "headroom":
                    // The value token is consumed only when present; if it fails to parse it is
                    // still skipped and the option keeps its default.
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var hdb))
                        opts.HeadroomDb = hdb;
                    break;
                case "distortion":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var dist))
                        opts.Distortion = dist;
                    break;
                case "distortionmod":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var diMod))
                        opts.DistortionMod = diMod;
                    break;
                case "noise":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var noise))
                        opts.NoiseDb = noise;
                    break;
            }
        }

        // With no output flag given, a WAV file is written so the command always produces
        // something.
        if (!opts.OutputWav && !opts.OutputSvg && !opts.OutputPng)
            opts.OutputWav = true;
        // Either distortion amount turns on the default distortion modes.
        if (opts.Distortion > 0 || opts.DistortionMod > 0)
        {
            opts.UseDistortion = true;
            opts.Modes = BurstDSP.CreateDefaultModes();
        }

        var gen = new BurstGenerator(dirs, log);
        var result = gen.Generate(opts);

        // SVG and PNG graphs come from analyzing the WAV just written, as the window does.
        if ((opts.OutputSvg || opts.OutputPng) && !string.IsNullOrEmpty(result.WavPath))
        {
            var analyzer = new BurstAnalyzer(dirs, log);
            analyzer.Analyze(new BurstAnalyzeOptions
            {
                InputPath = result.WavPath,
                OutputSvg = opts.OutputSvg,
                OutputPng = opts.OutputPng,
                HeadroomDb = opts.HeadroomDb,
            });
        }

        return 0;
    }

    /// <summary>
    /// All arguments after the command are options; nothing positional is required, so unset
    /// options keep their defaults.
    /// </summary>
    private static int RunGenSweep(string[] args, DirectoryManager dirs, ILogger log)
    {
        var opts = new SweepGenerateOptions();
        for (int i = 1; i < args.Length; i++)
        {
            var arg = args[i].TrimStart('-').ToLowerInvariant();
            switch (arg)
            {
                case "sweepstart":
                    // Unlike the burst options, an unparsable value here is not ignored: TryParse
                    // leaves 0 in the out variable and that 0 is stored.
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var start); opts.SweepStart = start; }
                    break;
                case "sweepend":
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var end); opts.SweepEnd = end; }
                    break;
                case "sweepoct":
                    if (i + 1 < args.Length) { int.TryParse(args[++i], out var oct); opts.SweepOct = oct; }
                    break;
                case "headroom":
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var hdb); opts.HeadroomDb = hdb; }
                    break;
                case "distortion":
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var dist); opts.Distortion = dist; }
                    break;
                case "distortionmod":
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var diMod); opts.DistortionMod = diMod; }
                    break;
                case "noise":
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var noise); opts.NoiseDb = noise; }
                    break;
            }
        }
        if (opts.Distortion > 0 || opts.DistortionMod > 0)
        {
            opts.UseDistortion = true;
            opts.Modes = BurstDSP.CreateDefaultModes();
        }
        var gen = new SweepGenerator(dirs, log);
        gen.Generate(opts);
        return 0;
    }

    /// <summary>
    /// Expects the input WAV path as the second argument, used as given without checking that the
    /// file exists.
    /// </summary>
    private static int RunAnalyzeBurst(string[] args, DirectoryManager dirs, ILogger log)
    {
        var opts = new BurstAnalyzeOptions();
        if (args.Length < 2)
        {
            log.Error("Input WAV file is required. Usage: ToneBurst -analyzeburst file.wav [-svg] [-png]");
            return 1;
        }
        opts.InputPath = args[1];
        for (int i = 2; i < args.Length; i++)
        {
            var arg = args[i].TrimStart('-').ToLowerInvariant();
            switch (arg)
            {
                case "svg": opts.OutputSvg = true; break;
                case "png": opts.OutputPng = true; break;
                case "noburstoverlay": opts.NoBurstOverlay = true; break;
                case "noisefloor": opts.NoiseFloor = true; break;
                case "setnoisefloor": opts.SetNoiseFloor = true; break;
                case "threshold":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var thr)) opts.ThresholdDb = thr;
                    break;
                case "headroom":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var hr)) opts.HeadroomDb = hr;
                    break;
                case "window":
                    // Window sizes below 4 periods, or non-numeric ones, are ignored and the
                    // default is kept.
                    if (i + 1 < args.Length && int.TryParse(args[++i], out var win) && win >= 4) opts.WindowPeriods = win;
                    break;
                case "etcmarkers": opts.EtcMarkers = true; break;
            }
        }
        // Without an image format flag, SVG output is chosen.
        if (!opts.OutputSvg && !opts.OutputPng) opts.OutputSvg = true;

        var analyzer = new BurstAnalyzer(dirs, log);
        analyzer.Analyze(opts);
        return 0;
    }

    /// <summary>
    /// Expects the input WAV path as the second argument; every graph kind can be requested in SVG
    /// and PNG independently.
    /// </summary>
    private static int RunAnalyzeSweep(string[] args, DirectoryManager dirs, ILogger log)
    {
        if (args.Length < 2)
        {
            log.Error("Input WAV file required.");
            return 1;
        }
        var opts = new SweepAnalyzeOptions { InputPath = args[1] };
        for (int i = 2; i < args.Length; i++)
        {
            var arg = args[i].TrimStart('-').ToLowerInvariant();
            switch (arg)
            {
                case "svgsweep": opts.SvgSweep = true; break;
                case "svgmini": opts.SvgMini = true; break;
                case "svgdiscrete": opts.SvgDiscrete = true; break;
                case "pngsweep": opts.PngSweep = true; break;
                case "pngmini": opts.PngMini = true; break;
                case "pngdiscrete": opts.PngDiscrete = true; break;
                case "noisefloor": opts.NoiseFloor = true; break;
                case "setnoisefloor": opts.SetNoiseFloor = true; break;
                case "sweepstart":
                    // As with sweep generation, an unparsable value is stored as 0 rather than
                    // ignored.
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var start); opts.SweepStart = start; }
                    break;
                case "sweepoct":
                    if (i + 1 < args.Length) { int.TryParse(args[++i], out var oct); opts.SweepOct = oct; }
                    break;
                case "sweepinterval":
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var interval); opts.SweepInterval = interval; }
                    break;
                case "threshold":
                    if (i + 1 < args.Length) { double.TryParse(args[++i], out var thr); opts.ThresholdDb = thr; }
                    break;
                case "window":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out var sw) && sw >= 4) opts.WindowPeriods = sw;
                    break;
                case "etcmarkers": opts.EtcMarkers = true; break;
                case "sweepymin":
                    if (i + 1 < args.Length)
                    {
                        // These bounds parse with the invariant culture, so "-3.5" reads the same
                        // under any system locale, while other numeric options follow the current
                        // culture.
                        double.TryParse(args[++i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var yMin);
                        opts.SweepYMin = yMin;
                    }
                    break;
                case "sweepymax":
                    if (i + 1 < args.Length)
                    {
                        double.TryParse(args[++i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var yMax);
                        opts.SweepYMax = yMax;
                    }
                    break;
            }
        }
        // If no graph kind was requested, the main sweep graph is written as SVG.
        if (!opts.SvgSweep && !opts.SvgMini && !opts.SvgDiscrete && !opts.PngSweep && !opts.PngMini && !opts.PngDiscrete)
            opts.SvgSweep = true;

        var analyzer = new SweepAnalyzer(dirs, log);
        analyzer.Analyze(opts);
        return 0;
    }

    /// <summary>
    /// Expects the input WAV path as the second argument; the burst or sweep analysis is chosen
    /// from the recording itself, and takes the options of both.
    /// </summary>
    private static int RunAnalyze(string[] args, DirectoryManager dirs, ILogger log)
    {
        if (args.Length < 2)
        {
            log.Error("Input WAV file is required. Usage: ToneBurst -analyze file.wav");
            return 1;
        }
        var opts = new AutoAnalyzeOptions { InputPath = args[1] };
        for (int i = 2; i < args.Length; i++)
        {
            var arg = args[i].TrimStart('-').ToLowerInvariant();
            switch (arg)
            {
                case "svg": opts.OutputSvg = true; break;
                case "png": opts.OutputPng = true; break;
                case "noburstoverlay": opts.NoBurstOverlay = true; break;
                case "noisefloor": opts.NoiseFloor = true; break;
                case "setnoisefloor": opts.SetNoiseFloor = true; break;
                case "etcmarkers": opts.EtcMarkers = true; break;
                case "svgsweep": opts.SvgSweep = true; break;
                case "svgmini": opts.SvgMini = true; break;
                case "svgdiscrete": opts.SvgDiscrete = true; break;
                case "pngsweep": opts.PngSweep = true; break;
                case "pngmini": opts.PngMini = true; break;
                case "pngdiscrete": opts.PngDiscrete = true; break;
                case "threshold":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var thr)) opts.ThresholdDb = thr;
                    break;
                case "headroom":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var hr)) opts.HeadroomDb = hr;
                    break;
                case "window":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out var win) && win >= 4) opts.WindowPeriods = win;
                    break;
                case "sweepymin":
                    if (i + 1 < args.Length && double.TryParse(args[++i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var yMin)) opts.SweepYMin = yMin;
                    break;
                case "sweepymax":
                    if (i + 1 < args.Length && double.TryParse(args[++i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var yMax)) opts.SweepYMax = yMax;
                    break;
            }
        }

        var analyzer = new AutoAnalyzer(dirs, log);
        analyzer.Analyze(opts);
        return 0;
    }

    /// <summary>
    /// Expects the two WAV paths as the second and third arguments; both must be bursts or both
    /// sweeps.
    /// </summary>
    private static int RunCompare(string[] args, DirectoryManager dirs, ILogger log)
    {
        if (args.Length < 3)
        {
            log.Error("Two WAV files are required. Usage: ToneBurst -compare fileA.wav fileB.wav");
            return 1;
        }
        var opts = new CompareOptions { FileA = args[1], FileB = args[2] };
        for (int i = 3; i < args.Length; i++)
        {
            var arg = args[i].TrimStart('-').ToLowerInvariant();
            switch (arg)
            {
                case "labela": if (i + 1 < args.Length) opts.LabelA = args[++i]; break;
                case "labelb": if (i + 1 < args.Length) opts.LabelB = args[++i]; break;
                case "svgoverlay": opts.SvgOverlay = true; break;
                case "csv": opts.CsvExport = true; break;
                case "threshold":
                    if (i + 1 < args.Length && double.TryParse(args[++i], out var thr)) opts.ThresholdDb = thr;
                    break;
                case "window":
                    if (i + 1 < args.Length && int.TryParse(args[++i], out var win) && win >= 4) opts.WindowPeriods = win;
                    break;
            }
        }

        var cmp = new CompareService(dirs, log);
        cmp.Compare(opts);
        return 0;
    }

    /// <summary>
    /// Lists only the main options; some accepted ones such as -window, -sweepinterval and the
    /// sweep Y limits are not shown here.
    /// </summary>
    private static void PrintUsage()
    {
        Console.WriteLine();
        Console.WriteLine("ToneBurst v2.3 - Tone Burst Generator and Analyzer");
        Console.WriteLine("===================================================");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  ToneBurst                                      Launch GUI");
        Console.WriteLine("  ToneBurst -genburst <freq> [-wav] [-svg] [-png] Generate tone burst");
        Console.WriteLine("  ToneBurst -gensweep -sweepstart <f> -sweepend <f> -sweepoct <n>");
        Console.WriteLine("  ToneBurst -analyzeburst <file.wav> [-svg] [-png]");
        Console.WriteLine("  ToneBurst -analyzesweep <file.wav> [-svgsweep] [-pngsweep]");
        Console.WriteLine("  ToneBurst -analyze <file.wav>                  Auto-detect burst or sweep");
        Console.WriteLine("  ToneBurst -compare <fileA> <fileB> [-labela <a>] [-labelb <b>] [-csv]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  -headroom <dB>       Peak headroom (default: 3)");
        Console.WriteLine("  -distortion <pct>    Add resonance distortion");
        Console.WriteLine("  -distortionmod <pct> Add modulated distortion");
        Console.WriteLine("  -noise <dB>          Add Gaussian noise (dB below peak)");
        Console.WriteLine("  -noburstoverlay      Analyze without reference overlay");
        Console.WriteLine("  -noisefloor          Measure and display noise floor");
        Console.WriteLine("  -setnoisefloor       Use measured noise floor as threshold");
        Console.WriteLine("  -threshold <dB>      Manual threshold (default: 40)");
        Console.WriteLine("  -etcmarkers          Show peak and -3dB markers on ETC graphs");
        Console.WriteLine();
    }
}
