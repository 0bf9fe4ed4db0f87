/*
 * Checks AudioEngineService's waveform extraction, processing, mastering and splitting, plus the
 * trim-time helpers of AudioProcessorViewModel. Input comes from TestEnvironment.WriteTone, a 440
 * Hz tone at half scale, or from an in-memory array for mastering. Missing files check each
 * method's fallback: placeholder peaks, FileNotFoundException, or an empty list.
 */
using NAudio.Wave;
using SelreVia.Services.Audio;
using SelreVia.ViewModels;
using Xunit;

namespace SelreVia.Tests;

public class AudioEngineTests
{
    /// <summary>
    /// Lives under the per-run TempRoot, so file names can repeat across tests without clashing
    /// with earlier runs.
    /// </summary>
    private static readonly string Dir = Path.Combine(TestEnvironment.TempRoot, "audio");

    [Fact]
    public void OpeningASongGivesItsPeaksAndDuration()
    {
        string tone = TestEnvironment.WriteTone(Path.Combine(Dir, "open.wav"), 3.0);

        var (peaks, duration) = AudioEngineService.ExtractWaveformData(tone);
        // There are 120 peaks, each normalised to 0..1. Because the tone is written at half scale,
        // a peak near 0.5 is expected.
        Assert.Equal(120, peaks.Count);
        Assert.All(peaks, p => Assert.InRange(p, 0f, 1f));
        Assert.InRange(peaks[10], 0.45f, 0.55f);
        Assert.Equal(3.0, duration, 2);

        // A missing file does not throw. It yields 120 flat placeholder peaks of 0.2 and a
        // duration of 0.
        var (placeholder, missingDuration) = AudioEngineService.ExtractWaveformData(Path.Combine(Dir, "missing.wav"));
        Assert.Equal(120, placeholder.Count);
        Assert.Equal(0.2f, placeholder[0], 3);
        Assert.Equal(0, missingDuration);
    }

    [Fact]
    public async Task ProcessingTrimsSpeedsUpAndWrites48kHz()
    {
        string tone = TestEnvironment.WriteTone(Path.Combine(Dir, "process.wav"), 3.0);
        var reports = new List<double>();
        var progress = new SynchronousProgress(reports);

        // The trim window from 0.5 to 2.5 seconds gives an original duration of 2.0 seconds. At
        // speed 2.0 the output lasts 1.0 second, and the gain is -3 dB.
        var result = await new AudioEngineService().ProcessAudioAsync(tone, Path.Combine(Dir, "out"), 2.0, -3.0, progress, 0.5, 2.5);

        Assert.True(result.Success);
        Assert.Equal(2.0, result.OriginalDuration, 3);
        Assert.Equal(1.0, result.ProcessedDuration, 2);
        using (var reader = new WaveFileReader(result.OutputPath))
        {
            // The 44.1 kHz input is written out at 48 kHz.
            Assert.Equal(48000, reader.WaveFormat.SampleRate);
            Assert.Equal(1.0, reader.TotalTime.TotalSeconds, 2);
        }
        // The final progress report is 1.0. SynchronousProgress records each report on the
        // reporting thread, so it is present as soon as the await returns.
        Assert.Equal(1.0, reports.Last());

        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new AudioEngineService().ProcessAudioAsync(Path.Combine(Dir, "absent.wav"), Path.Combine(Dir, "out"), 2.0, 0));
    }

    [Fact]
    public void MasteringKeepsTheInputAndThePeakCeilingHolds()
    {
        // The array holds 9600 samples of a sine at 1.4 amplitude, above full scale. A copy is
        // kept to prove that mastering returns a new array and leaves its input unchanged.
        var loud = Enumerable.Range(0, 9600).Select(i => 1.4f * (float)Math.Sin(i * 0.05)).ToArray();
        var copy = (float[])loud.Clone();

        var mastered = AudioEngineService.ApplyUniversalMasteringDsp(loud, 48000, 2);
        Assert.Equal(copy, loud);
        Assert.Equal(loud.Length, mastered.Length);

        // Unlike mastering, the ceiling works in place, and it must bring the loudest sample into
        // the narrow band asserted.
        AudioEngineService.ApplyTruePeakSafetyCeiling(loud);
        Assert.InRange(loud.Max(Math.Abs), 0.89f, 0.8913f);
    }

    [Fact]
    public void SplittingGivesNumberedPartsEndingAtTheTrackEnd()
    {
        string tone = TestEnvironment.WriteTone(Path.Combine(Dir, "split.wav"), 5.0);

        string partsDir = Directory.CreateDirectory(Path.Combine(Dir, "parts")).FullName;
        // Five seconds cut into 2-second parts gives three parts starting at 0, 2 and 4; the last
        // runs from 4 to 5. The slash stays in the title but is dropped from the file name.
        var parts = new AudioEngineService().SplitMultipart(tone, partsDir, 2.0, "AC/DC Song");

        Assert.Equal(3, parts.Count);
        Assert.Equal("AC/DC Song - Part 03", parts[2].Title);
        Assert.Equal(Path.Combine(partsDir, "ACDC Song_Part03.wav"), parts[2].ProcessedFilePath);
        Assert.Equal(4.0, parts[2].StartSeconds);
        Assert.Equal(5.0, parts[2].EndSeconds, 3);
        Assert.All(parts, p => Assert.True(File.Exists(p.ProcessedFilePath)));
        // A missing source yields an empty list instead of an exception.
        Assert.Empty(new AudioEngineService().SplitMultipart(Path.Combine(Dir, "absent.wav"), Dir, 2.0, "X"));
    }

    [Fact]
    public void TrimTimesParseAndFormat()
    {
        // Both plain seconds and m:ss.t are accepted, with surrounding spaces trimmed. A
        // three-field time and non-numeric text are rejected, and a rejected value comes out as 0.
        Assert.True(AudioProcessorViewModel.TryParseTimeString("75.5", out var plain));
        Assert.Equal(75.5, plain);
        Assert.True(AudioProcessorViewModel.TryParseTimeString(" 1:15.5 ", out var minutes));
        Assert.Equal(75.5, minutes);
        Assert.False(AudioProcessorViewModel.TryParseTimeString("1:02:03", out var bad));
        Assert.Equal(0, bad);
        Assert.False(AudioProcessorViewModel.TryParseTimeString("abc", out _));

        // The value is cut to tenths, not rounded: 75.56 shows as 1:15.5. Minutes are not folded
        // into hours, so 3725 shows as 62:05.0, and negative input shows as zero.
        Assert.Equal("1:15.5", AudioProcessorViewModel.FormatSecondsWithTenths(75.56));
        Assert.Equal("62:05.0", AudioProcessorViewModel.FormatSecondsWithTenths(3725));
        Assert.Equal("0:00.0", AudioProcessorViewModel.FormatSecondsWithTenths(-4));
    }

    /// <summary>
    /// The lock guards the list, because Report may be called from worker threads during
    /// processing.
    /// </summary>
    private sealed class SynchronousProgress(List<double> reports) : IProgress<double>
    {
        public void Report(double value)
        {
            lock (reports) reports.Add(value);
        }
    }
}
