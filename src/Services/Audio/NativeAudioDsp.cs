/*
 * Entry points into the project's native DSP library (selrevia_dsp). That library is not part of
 * these sources: when its DLL cannot be loaded every call throws DllNotFoundException, which
 * AudioEngineService catches to run its managed path instead.
 */
using System.Runtime.InteropServices;

namespace SelreVia.Services.Audio;

public static class NativeAudioDsp
{
    private const string LibraryName = "selrevia_dsp";

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool sv_extract_wav_peaks(string filePath, [Out] float[] peaks, int peakCount, out double durationSeconds);

    [DllImport(LibraryName, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool sv_process_to_wav(ref float samples, long sampleCount, int sampleRate, int channels, double speed, [MarshalAs(UnmanagedType.I1)] bool applyMastering, string outputPath, out long processedTotalSamples);

    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool sv_master_in_place([In, Out] float[] samples, long sampleCount, int sampleRate, int channels);

    [DllImport(LibraryName)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool sv_true_peak_ceiling_in_place([In, Out] float[] samples, long sampleCount);

    /// <summary>
    /// Fills peakCount peaks in 0..1 and the duration in seconds; false means the library could
    /// not read the file.
    /// </summary>
    public static bool TryExtractWavPeaks(string filePath, int peakCount, out float[] peaks, out double durationSeconds)
    {
        peaks = new float[peakCount];
        return sv_extract_wav_peaks(filePath, peaks, peakCount, out durationSeconds);
    }

    /// <summary>
    /// Masters (when asked), speed-changes and limits the interleaved samples and writes a 16-bit
    /// WAV to outputPath; the sample count written comes back in processedTotalSamples.
    /// </summary>
    public static bool ProcessToWav(Span<float> samples, int sampleRate, int channels, double speed, bool applyMastering, string outputPath, out long processedTotalSamples)
    {
        return sv_process_to_wav(ref MemoryMarshal.GetReference(samples), samples.Length, sampleRate, channels, speed, applyMastering, outputPath, out processedTotalSamples);
    }

    public static bool ApplyUniversalMasteringInPlace(float[] samples, int sampleRate, int channels)
    {
        return sv_master_in_place(samples, samples.Length, sampleRate, channels);
    }

    public static bool ApplyTruePeakCeilingInPlace(float[] samples)
    {
        return sv_true_peak_ceiling_in_place(samples, samples.Length);
    }
}
