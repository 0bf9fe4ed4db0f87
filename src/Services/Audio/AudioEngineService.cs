/*
 * Loads, analyses, processes and plays audio through NAudio. For peaks, mastering, peak limiting
 * and full processing it tries a native DSP library first, and falls back to managed code when
 * that library's DLL cannot be loaded. The static helpers turn a file into waveform peaks, master
 * and speed-change a track into a 48 kHz WAV, convert or length-cap a track as MP3, and cut a file
 * into numbered 16-bit WAV parts. The instance side keeps two independent players, original and
 * processed, each a WaveOutEvent over an AudioFileReader. A Load call must come before Play, Seek
 * or a volume change can reach a reader, and changing OutputDeviceNumber rebuilds whichever
 * players exist on the new device.
 */
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SelreVia.Models;
using System.Collections.Generic;

namespace SelreVia.Services.Audio;

public class AudioEngineService : IDisposable
{
    /// <summary>
    /// Runs the synchronous extraction on the thread pool so decoding a long file does not block
    /// the caller; results and fallbacks are exactly those of ExtractWaveformData.
    /// </summary>
    public static Task<(List<float> Peaks, double Duration)> ExtractWaveformDataAsync(string filePath, int peakCount = 120)
    {
        return Task.Run(() => ExtractWaveformData(filePath, peakCount));
    }

    /// <summary>
    /// Returns peakCount amplitudes in 0..1 plus the duration in seconds. A missing file gives the
    /// sine-shaped placeholder with duration 0, and a native result is used as it comes. Otherwise
    /// the file is decoded and each peak is the largest absolute sample in one equal slice of the
    /// track. Only DllNotFoundException from the native call is caught, so any other exception it
    /// throws leaves this method.
    /// </summary>
    public static (List<float> Peaks, double Duration) ExtractWaveformData(string filePath, int peakCount = 120)
    {
        if (!File.Exists(filePath))
        {
            return (CreateDummyPeaks(peakCount), 0);
        }

        try
        {
            // Use the native DSP engine to compute waveform peaks
            if (NativeAudioDsp.TryExtractWavPeaks(filePath, peakCount, out var nativePeaks, out var nativeDuration))
            {
                return (new List<float>(nativePeaks), nativeDuration);
            }
        }
        catch (DllNotFoundException)
        {
            // Fallback below if native library is not available
        }

        try
        {
            // Use AudioFileReader to load audio data and calculate peaks
            using var reader = new AudioFileReader(filePath);
            
            var waveformDuration = reader.TotalTime.TotalSeconds;
            var waveformChannels = reader.WaveFormat.Channels;
            
            // Calculate approximate total number of samples per channel
            // Assuming 32-bit float format (4 bytes per sample)
            long totalSamplesPerChannel = reader.Length / (4 * waveformChannels);
            
            // Determine how many samples we need to read per peak
            int samplesPerPeak = (int)Math.Max(1, totalSamplesPerChannel / Math.Max(1, peakCount));
            
            var result = new List<float>(peakCount);
            // Each read covers one peak's slice across all interleaved channels. Example: a 180 s
            // stereo 44.1 kHz file has a Length of 63,504,000 bytes, which is 7,938,000 samples
            // per channel; with 120 peaks that is 66,150 samples per peak and a buffer of 132,300
            // floats.
            float[] buffer = new float[samplesPerPeak * waveformChannels];
            
            for (int i = 0; i < peakCount; i++)
            {
                // A short read near the end still yields a peak from the samples actually
                // returned; only a zero read stops the loop.
                int read = reader.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    // Fill remaining peaks with silence (or low base level)
                    while (result.Count < peakCount)
                    {
                        // Once the reader is exhausted, the remaining slots get a flat 0.05, so
                        // the list always ends with exactly peakCount values.
                        result.Add(0.05f);
                    }
                    break;
                }
                
                float maxPeak = 0f;
                // Channels are not separated: the peak is the loudest absolute value among all
                // interleaved samples in the slice.
                for (int j = 0; j < read; j++)
                {
                    float absSample = Math.Abs(buffer[j]);
                    if (absSample > maxPeak)
                    {
                        maxPeak = absSample;
                    }
                }
                // Float samples can exceed 1.0, so the value is capped to keep the display range
                // at 0..1.
                result.Add(Math.Min(1.0f, maxPeak)); // Cap at 1.0f
            }
            
            return (result, waveformDuration);
        }
        catch
        {
            // Graceful fallback to a uniform dummy waveform on any decoding error
            var fallback = new List<float>(peakCount);
            // Any decoding failure yields a flat line of 0.2 values with a duration of 0.
            for (int i = 0; i < peakCount; i++)
            {
                fallback.Add(0.2f);
            }
            return (fallback, 0.0);
        }
    }

    /// <summary>
    /// Discards the duration and keeps every fallback of ExtractWaveformData.
    /// </summary>
    public static List<float> ExtractWaveformPeaks(string filePath, int peakCount = 120)
    {
        return ExtractWaveformData(filePath, peakCount).Peaks;
    }

    private static List<float> CreateDummyPeaks(int peakCount)
    {
        var result = new List<float>(peakCount);
        for (int i = 0; i < peakCount; i++)
        {
            // A subtle dummy waveform if no source file is loaded
            float baseModulation = (float)(0.2 + 0.6 * Math.Sin(i * 0.15) * Math.Sin(i * 0.15));
            // Sine squared keeps every value between 0.2 and 0.8. For example, i = 0 gives 0.2 and
            // i = 10 gives 0.2 + 0.6 × sin²(1.5) ≈ 0.797, so the shape repeats about every 21
            // peaks.
            result.Add(baseModulation);
        }
        return result;
    }

    /// <summary>
    /// Reads the source, optionally trimmed, applies gain and resamples to 48 kHz. It then masters,
    /// changes speed, limits and writes a uniquely named WAV into outputDirectory. Progress is
    /// reported at 0.05, 0.15, 0.45, 0.55 and 1.0. A missing source throws FileNotFoundException,
    /// which surfaces through the returned task, and a trimEndSeconds of 0 means the end of the
    /// track.
    /// </summary>
    public Task<AudioProcessResult> ProcessAudioAsync(string sourcePath, string outputDirectory, double speedMultiplier, double gainDb, IProgress<double>? progress = null, double trimStartSeconds = 0, double trimEndSeconds = 0)
    {
        return Task.Run(() =>
        {
            progress?.Report(0.05);

            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Source audio file not found.", sourcePath);
            }

            Directory.CreateDirectory(outputDirectory);
            // The N format gives 32 hex digits without dashes, so each run gets its own file name.
            var processedFileName = $"processed_{Guid.NewGuid():N}.wav";
            var outputPath = Path.Combine(outputDirectory, processedFileName);

            using var reader = new AudioFileReader(sourcePath);
            progress?.Report(0.15);

            var originalDuration = reader.TotalTime.TotalSeconds;

            // Trim bounds
            if (trimStartSeconds < 0) trimStartSeconds = 0;
            // An end at or before the start, or past the track, falls back to the full length.
            // Example: with a 180 s track, start 10 and end 0, the end becomes 180.
            if (trimEndSeconds <= trimStartSeconds || trimEndSeconds > originalDuration) trimEndSeconds = originalDuration;
            // Offsets under 50 ms at either end count as no trim, so tiny slider positions keep
            // the unbounded read path.
            bool isTrimmed = (trimStartSeconds > 0.05) || (trimEndSeconds < originalDuration - 0.05);

            if (isTrimmed && trimStartSeconds > 0)
            {
                // The seek happens on the reader before gain and resampling wrap it, so the whole
                // chain starts at the trim point.
                reader.CurrentTime = TimeSpan.FromSeconds(trimStartSeconds);
            }

            var channels = reader.WaveFormat.Channels;
            var inputSampleRate = reader.WaveFormat.SampleRate;
            const int sampleRate = 48000; // Output at 48 kHz
            // Clamping the speed to 0.25..8.0 keeps the output between four times and one eighth
            // of the input length.
            var safeSpeed = Math.Max(0.25, Math.Min(8.0, speedMultiplier));
            // Converts decibels to linear amplitude: +6 dB gives about 1.995, −6 dB about 0.501,
            // and 0 dB exactly 1.
            var gainFactor = (float)Math.Pow(10.0, gainDb / 20.0);

            ISampleProvider provider = new VolumeSampleProvider(reader)
            {
                Volume = gainFactor
            };

            // Resample to sampleRate if necessary
            if (inputSampleRate != sampleRate)
            {
                // The resampler sits after the gain, and everything downstream, including
                // samplesToRead, is counted at 48 kHz.
                provider = new WdlResamplingSampleProvider(provider, sampleRate);
            }

            // The bound is in interleaved samples at the output rate, so a 170 s stereo trim is
            // ceil(170 × 48000 × 2) = 16,320,000 samples. Untrimmed reads run until the provider
            // returns 0.
            var samplesToRead = isTrimmed
                ? (long)Math.Ceiling((trimEndSeconds - trimStartSeconds) * sampleRate * channels)
                : long.MaxValue;

            // Read source PCM samples into memory buffer
            var rawSamples = new List<float>((int)Math.Min(samplesToRead, (long)(originalDuration * sampleRate * channels)) + 4096);
            // Reads go in 8192-sample blocks, and the last block is shortened so a trimmed read
            // stops exactly at samplesToRead.
            var buffer = new float[8192];
            int readCount;
            long samplesRead = 0;
            do
            {
                var toRead = buffer.Length;
                if (isTrimmed)
                {
                    long remaining = samplesToRead - samplesRead;
                    if (remaining <= 0) break;
                    if (remaining < toRead) toRead = (int)remaining;
                }

                readCount = provider.Read(buffer, 0, toRead);
                if (readCount <= 0) break;

                for (int i = 0; i < readCount; i++)
                {
                    rawSamples.Add(buffer[i]);
                }
                samplesRead += readCount;
            }
            while (!isTrimmed || samplesRead < samplesToRead);

            progress?.Report(0.45);

            progress?.Report(0.55);
            
            // Try the native DSP engine first, which writes the output file itself
            long processedTotalSamples = 0;
            bool usedNativeEngine = false;
            
            try
            {
                // CollectionsMarshal.AsSpan exposes the list's backing array without a copy, so
                // rawSamples must not change while the native call runs. A true result means the
                // native engine wrote outputPath and set the sample count; false or a missing DLL
                // selects the managed path.
                usedNativeEngine = NativeAudioDsp.ProcessToWav(
                    System.Runtime.InteropServices.CollectionsMarshal.AsSpan(rawSamples),
                    sampleRate,
                    channels,
                    safeSpeed,
                    true,
                    outputPath,
                    out processedTotalSamples);
            }
            catch (DllNotFoundException)
            {
                usedNativeEngine = false;
            }

            if (!usedNativeEngine)
            {
                // Fallback C# audio mastering & processing (for platforms where native binary is not loaded)
                float[] mastered = ApplyUniversalMasteringDsp(rawSamples.ToArray(), sampleRate, channels);
                int totalFrames = mastered.Length / channels;

                // Perform cubic Hermite interpolation for the speed change
                float[] stretched;
                // A speed within 0.0001 of 1 skips interpolation and reuses the mastered array
                // unchanged.
                if (Math.Abs(safeSpeed - 1.0) < 0.0001)
                {
                    stretched = mastered;
                }
                else
                {
                    // The output length shrinks by the speed: 96,000 frames at 2.0 give 48,000,
                    // and at 0.5 they give 192,000. Because source frames are just read faster or
                    // slower, pitch moves with speed.
                    int outFrames = (int)(totalFrames / safeSpeed);
                    stretched = new float[outFrames * channels];
                    for (int i = 0; i < outFrames; i++)
                    {
                        // Output frame i reads source position i × speed. At speed 1.5, frame 3
                        // sits at 4.5, so p0 = 4, t = 0.5 and the neighbours are frames 3, 5 and
                        // 6. The indices are clamped to the first and last frame, so the edges
                        // reuse boundary samples.
                        double spos = i * safeSpeed;
                        int p0 = (int)spos;
                        int p1 = Math.Min(p0 + 1, totalFrames - 1);
                        int p2 = Math.Min(p0 + 2, totalFrames - 1);
                        int pm1 = Math.Max(p0 - 1, 0);

                        float t = (float)(spos - p0);
                        float t2 = t * t;
                        float t3 = t2 * t;

                        for (int c = 0; c < channels; c++)
                        {
                            float v0 = mastered[pm1 * channels + c];
                            float v1 = mastered[p0 * channels + c];
                            float v2 = mastered[p1 * channels + c];
                            float v3 = mastered[p2 * channels + c];

                            // These are the Catmull-Rom coefficients of a cubic through v1 and v2,
                            // with v0 and v3 setting the slopes; t = 0 returns exactly v1 and t =
                            // 1 exactly v2.
                            float a = -0.5f * v0 + 1.5f * v1 - 1.5f * v2 + 0.5f * v3;
                            float b = v0 - 2.5f * v1 + 2.0f * v2 - 0.5f * v3;
                            float c_ = -0.5f * v0 + 0.5f * v2;
                            float d = v1;

                            stretched[i * channels + c] = a * t3 + b * t2 + c_ * t + d;
                        }
                    }
                }

                // Apply safety peak limiting
                ApplyTruePeakSafetyCeiling(stretched);

                // This counts interleaved samples, which the result divides by rate × channels to
                // give seconds.
                processedTotalSamples = stretched.Length;

                // Write 16-bit PCM; disposing the writer patches the RIFF size headers
                var waveFormat = new WaveFormat(sampleRate, 16, channels);
                // The using declaration ends with this if block, so the file is finished before
                // progress reaches 1.0.
                using var writer = new WaveFileWriter(outputPath, waveFormat);

                var bytes = new byte[stretched.Length * 2];
                for (int i = 0; i < stretched.Length; i++)
                {
                    // Scaling by 32767 and clamping maps ±1.0 to ±32767 and saturates anything
                    // beyond; 0.5 becomes 16384. The low byte is written first, since WAV PCM is
                    // little-endian.
                    short s = (short)Math.Clamp((int)Math.Round(stretched[i] * 32767.0f), short.MinValue, short.MaxValue);
                    bytes[i * 2]     = (byte)(s & 0xFF);
                    bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                }
                writer.Write(bytes, 0, bytes.Length);
            }

            progress?.Report(1.0);

            // OriginalDuration reports the trimmed span when trimming applies, so both durations
            // cover the same material. ProcessedDuration comes from the sample count: 9,600,000
            // stereo samples at 48 kHz give 100 s.
            return new AudioProcessResult
            {
                OutputPath = outputPath,
                OriginalDuration = isTrimmed ? trimEndSeconds - trimStartSeconds : originalDuration,
                ProcessedDuration = processedTotalSamples / ((double)sampleRate * channels),
                SampleRate = sampleRate,
                Channels = channels
            };
        });
    }

    /// <summary>
    /// Returns a new array with a 35 Hz high-pass, a five-band tonal EQ and a linked 4:1 compressor
    /// applied; the caller's array is never modified. A null input returns an empty array, and an
    /// empty input or channels ≤ 0 returns the input itself. When the native engine accepts the
    /// copy, its result is returned and the managed chain is skipped.
    /// </summary>
    public static float[] ApplyUniversalMasteringDsp(float[] samples, int sampleRate, int channels)
    {
        if (samples == null || samples.Length == 0 || channels <= 0) return samples ?? Array.Empty<float>();

        // Copy input array for in-place processing
        float[] processed = new float[samples.Length];
        Array.Copy(samples, processed, samples.Length);

        // Attempt native DSP engine acceleration
        try
        {
            if (NativeAudioDsp.ApplyUniversalMasteringInPlace(processed, sampleRate, channels))
            {
                return processed;
            }
        }
        catch (DllNotFoundException)
        {
        }

        // Trailing samples that do not fill a whole frame are copied but left unfiltered.
        int frames = samples.Length / channels;

        // 1. Subsonic High-Pass Filter (35 Hz)
        var hpf = new BiQuadFilter[channels];
        // Each channel gets its own filter instances because a BiQuadFilter keeps its previous
        // samples as state; a shared filter would blend channels together.
        for (int ch = 0; ch < channels; ch++)
        {
            hpf[ch] = BiQuadFilter.HighPassFilter(sampleRate, 35.0f, 0.707f);
        }

        // 2. Tonal EQ curve
        var bellLowMid = new BiQuadFilter[channels];
        var bellMidTrim = new BiQuadFilter[channels];
        var bellConsCut = new BiQuadFilter[channels];
        var bellVocalPresence = new BiQuadFilter[channels];
        var shelfAir = new BiQuadFilter[channels];
        for (int ch = 0; ch < channels; ch++)
        {
            bellLowMid[ch] = BiQuadFilter.PeakingEQ(sampleRate, 85f, 1.0f, 1.5f); // +1.5 dB deep sub warmth
            bellMidTrim[ch] = BiQuadFilter.PeakingEQ(sampleRate, 250f, 1.0f, 1.0f); // +1.0 dB low mid warmth
            bellConsCut[ch] = BiQuadFilter.PeakingEQ(sampleRate, 750f, 1.2f, -0.8f); // -0.8 dB boxy cut
            bellVocalPresence[ch] = BiQuadFilter.PeakingEQ(sampleRate, 3200f, 1.0f, 1.8f); // +1.8 dB vocal presence lift
            shelfAir[ch] = BiQuadFilter.HighShelf(sampleRate, 10500f, 1.0f, 2.2f); // +2.2 dB air/sparkle shelf
        }

        // Apply filters
        for (int f = 0; f < frames; f++)
        {
            // Samples pass the filters in a fixed order, high-pass first. Filter state carries
            // from frame to frame, so the chain runs continuously over the whole buffer.
            for (int ch = 0; ch < channels; ch++)
            {
                int idx = f * channels + ch;
                float sample = processed[idx];

                sample = hpf[ch].Transform(sample);
                sample = bellLowMid[ch].Transform(sample);
                sample = bellMidTrim[ch].Transform(sample);
                sample = bellConsCut[ch].Transform(sample);
                sample = bellVocalPresence[ch].Transform(sample);
                sample = shelfAir[ch].Transform(sample);

                processed[idx] = sample;
            }
        }

        // 3. Compressor (4:1 above -12 dB)
        float thresh = (float)Math.Pow(10.0, -0.6); // -12 dBFS linear threshold
        // thresh is 10^−0.6 ≈ 0.251, the linear form of thresholdDb, so the linear check and the
        // dB math use the same threshold.
        float thresholdDb = -12.0f;
        float ratio = 4.0f;
        
        // 5 ms attack, 80 ms release
        float attackCoeff = (float)Math.Exp(-1.0 / (0.005 * sampleRate));
        // These are one-pole smoothing coefficients. At 48 kHz the attack is exp(−1/240) ≈ 0.9958
        // and the release is exp(−1/3840) ≈ 0.99974, so the envelope rises within milliseconds and
        // falls much more slowly.
        float releaseCoeff = (float)Math.Exp(-1.0 / (0.080 * sampleRate));
        float envelope = 0.0f;

        for (int f = 0; f < frames; f++)
        {
            // The detector follows the loudest channel of each frame, and the single resulting
            // gain is applied to every channel, so their balance is kept.
            float maxSample = 0.0f;
            for (int ch = 0; ch < channels; ch++)
            {
                float absSample = Math.Abs(processed[f * channels + ch]);
                if (absSample > maxSample) maxSample = absSample;
            }

            if (maxSample > envelope)
            {
                envelope = attackCoeff * envelope + (1.0f - attackCoeff) * maxSample;
            }
            else
            {
                envelope = releaseCoeff * envelope + (1.0f - releaseCoeff) * maxSample;
            }

            float gainMultiplier = 1.0f;
            if (envelope > thresh)
            {
                // Worked example: an envelope of 0.5 is −6.02 dB, which is 5.98 dB over the
                // threshold. A 4:1 ratio leaves 1.5 dB, so the target is −10.5 dB, the adjustment
                // about −4.5 dB and the multiplier near 0.596. Below the threshold the gain stays
                // 1.
                float envDb = 20.0f * (float)Math.Log10(envelope + 1e-9f);
                float outputDb = thresholdDb + (envDb - thresholdDb) / ratio;
                float gainAdjDb = outputDb - envDb;
                gainMultiplier = (float)Math.Pow(10.0, gainAdjDb / 20.0);
            }

            for (int ch = 0; ch < channels; ch++)
            {
                processed[f * channels + ch] *= gainMultiplier;
            }
        }

        return processed;
    }

    /// <summary>
    /// Works in place on the caller's array, using the native ceiling when it is available.
    /// Otherwise the whole buffer is scaled so its largest absolute sample is 0.89125, about −1
    /// dBFS, and a soft knee then bends any sample still beyond that level. A bent sample's
    /// magnitude stays under 0.89125 + 1.
    /// </summary>
    public static void ApplyTruePeakSafetyCeiling(float[] samples)
    {
        if (samples == null || samples.Length == 0) return;

        // Attempt native peak limiting
        try
        {
            if (NativeAudioDsp.ApplyTruePeakCeilingInPlace(samples))
            {
                return;
            }
        }
        catch (DllNotFoundException)
        {
        }

        // Managed safety fallback
        float maxVal = 0.0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float absS = Math.Abs(samples[i]);
            if (absS > maxVal) maxVal = absS;
        }

        // Normalize peak to 0.89125 (about -1 dBFS)
        if (maxVal > 0.89125f)
        {
            // Example: a peak of 1.2 gives a gain of about 0.743, and every sample shrinks by that
            // same factor, so relative levels are kept.
            float gain = 0.89125f / maxVal;
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] *= gain;
            }
        }

        // Second pass: Smooth soft-knee limiter above 0.89125
        for (int i = 0; i < samples.Length; i++)
        {
            float s = samples[i];
            // excess/(1+excess) grows more slowly than the excess itself, so an excess of 0.3
            // becomes about 0.231; the sign is restored for negative samples.
            if (s > 0.89125f)
            {
                float excess = s - 0.89125f;
                samples[i] = 0.89125f + (excess / (1.0f + excess));
            }
            else if (s < -0.89125f)
            {
                float excess = -s - 0.89125f;
                samples[i] = -(0.89125f + (excess / (1.0f + excess)));
            }
        }
    }

    /// <summary>
    /// Encodes any file AudioFileReader can open to MP3 through Media Foundation, at bitRate bits
    /// per second. It returns the MP3 path, but on any exception it returns the source path, so a
    /// caller compares the result with outputMp3Path to know whether conversion happened.
    /// </summary>
    public static string ConvertToMp3(string sourceAudioPath, string outputMp3Path, int bitRate = 192000)
    {
        try
        {
            using var reader = new AudioFileReader(sourceAudioPath);
            MediaFoundationEncoder.EncodeToMp3(reader, outputMp3Path, bitRate);
            return outputMp3Path;
        }
        catch
        {
            // Graceful fallback
            return sourceAudioPath;
        }
    }

    /// <summary>
    /// Returns the source path untouched when the track is at most maxSeconds long (418 s by
    /// default) or when anything fails. Otherwise it encodes only the first maxSeconds to MP3 and
    /// returns that path, so only the long case changes format.
    /// </summary>
    public static string EnsureMaxDuration(string sourceAudioPath, string outputMp3Path, double maxSeconds = 418.0, int bitRate = 192000)
    {
        try
        {
            using var reader = new AudioFileReader(sourceAudioPath);
            var totalDuration = reader.TotalTime.TotalSeconds;

            if (totalDuration <= maxSeconds)
            {
                return sourceAudioPath;
            }

            // The audio exceeds the maximum duration, so trim it using NAudio's Take
            var trimProvider = reader.Take(TimeSpan.FromSeconds(maxSeconds));
            // Take ends the sample stream at the limit, and ToWaveProvider16 turns the float
            // samples into 16-bit PCM for the encoder.
            MediaFoundationEncoder.EncodeToMp3(trimProvider.ToWaveProvider16(), outputMp3Path, bitRate);
            return outputMp3Path;
        }
        catch
        {
            return sourceAudioPath;
        }
    }
    /// <summary>
    /// Cuts the file into consecutive parts of partDurationSeconds, each written as 16-bit WAV
    /// named baseTitle_PartNN.wav in outputDir, and returns one Draft item per part. A missing file
    /// gives an empty list. Example: 250 s with 60 s parts gives ceil(4.17) = 5 parts, the last
    /// from 240 s to 250 s.
    /// </summary>
    public List<MultipartItem> SplitMultipart(string filePath, string outputDir, double partDurationSeconds, string baseTitle)
    {
        var result = new List<MultipartItem>();
        if (!File.Exists(filePath))
        {
            return result;
        }

        using var reader = new AudioFileReader(filePath);
        var totalDuration = reader.TotalTime.TotalSeconds;
        var totalParts = (int)Math.Ceiling(totalDuration / partDurationSeconds);

        var channels = reader.WaveFormat.Channels;
        var sampleRate = reader.WaveFormat.SampleRate;

        for (int i = 0; i < totalParts; i++)
        {
            // Each part seeks to its own start, so parts line up with startTime rather than with
            // wherever the previous read stopped.
            double startTime = i * partDurationSeconds;
            double endTime = Math.Min(totalDuration, (i + 1) * partDurationSeconds);
            // Characters a file name can't hold, such as / or | in a downloaded title, are dropped.
            var partFileName = $"{string.Concat(baseTitle.Split(Path.GetInvalidFileNameChars()))}_Part{(i + 1):D2}.wav";
            var partPath = Path.Combine(outputDir, partFileName);

            // Read audio section
            reader.CurrentTime = TimeSpan.FromSeconds(startTime);
            var waveFormat = new WaveFormat(sampleRate, 16, channels);

            // The using declaration is scoped to the loop body, so each part's writer is closed
            // and its header finished before the next part begins.
            using var writer = new WaveFileWriter(partPath, waveFormat);
            
            // Number of bytes to write for this part
            long bytesToWrite = (long)((endTime - startTime) * sampleRate * channels * 4); // 4 bytes per float32 sample
            // The budget counts bytes of 32-bit float input, although the output is 16-bit. A 60 s
            // stereo 44.1 kHz part is 60 × 44100 × 2 × 4 = 21,168,000 bytes, read 4096 bytes (1024
            // floats) at a time.
            byte[] buffer = new byte[4096];
            long totalWritten = 0;

            while (totalWritten < bytesToWrite)
            {
                int bytesToRead = (int)Math.Min(buffer.Length, bytesToWrite - totalWritten);
                var floatSamples = new float[bytesToRead / 4];
                int read = reader.Read(floatSamples, 0, floatSamples.Length);
                // A zero read means the source ended early, so the part keeps whatever was written
                // so far.
                if (read == 0)
                {
                    break;
                }
                var pcm16 = new byte[read * 2];
                for (int k = 0; k < read; k++)
                {
                    short s = (short)Math.Clamp((int)Math.Round(floatSamples[k] * 32767.0f), short.MinValue, short.MaxValue);
                    pcm16[k * 2] = (byte)(s & 0xFF);
                    pcm16[k * 2 + 1] = (byte)((s >> 8) & 0xFF);
                }
                writer.Write(pcm16, 0, pcm16.Length);
                // Progress counts float bytes, matching bytesToWrite rather than the 2 bytes per
                // sample actually written.
                totalWritten += read * 4;
            }

            result.Add(new MultipartItem
            {
                PartIndex = i + 1,
                Title = $"{baseTitle} - Part {(i + 1):D2}",
                StartSeconds = startTime,
                EndSeconds = endTime,
                ProcessedFilePath = partPath,
                Status = JobStatus.Draft
            });
        }

        return result;
    }

    private int _outputDeviceNumber = -1; // -1 represents the default Windows output device
    /// <summary>
    /// Setting a different number rebuilds any loaded players on that device; setting the same
    /// number does nothing.
    /// </summary>
    public int OutputDeviceNumber
    {
        get => _outputDeviceNumber;
        set
        {
            if (_outputDeviceNumber != value)
            {
                _outputDeviceNumber = value;
                ApplyOutputDevice();
            }
        }
    }

    /// <summary>
    /// The first entry is always the default device (-1), so the list is never empty even when
    /// enumeration throws. The other entries follow WaveOut numbering from 0.
    /// </summary>
    public static List<AudioOutputDevice> GetOutputDevices()
    {
        var devices = new List<AudioOutputDevice>();
        
        // Add standard Windows default device entry
        devices.Add(new AudioOutputDevice
        {
            DeviceNumber = -1,
            Name = "🔊 Default Audio Device (Windows)"
        });

        try
        {
            int count = WaveOut.DeviceCount;
            for (int i = 0; i < count; i++)
            {
                var cap = WaveOut.GetCapabilities(i);
                devices.Add(new AudioOutputDevice
                {
                    DeviceNumber = i,
                    Name = "🎧 " + cap.ProductName
                });
            }
        }
        catch
        {
            // Ignore errors fetching device capabilities
        }
        
        return devices;
    }

    /// <summary>
    /// Each loaded side gets a new player on the current device around its existing reader, which
    /// keeps that reader's volume. Playback resumes only if it was playing before, so a paused
    /// player comes back idle at the same position.
    /// </summary>
    private void ApplyOutputDevice()
    {
        // If original player is playing, re-route it live
        if (_originalPlayer != null && _originalFileReader != null)
        {
            bool wasPlayingOriginal = IsOriginalPlaying;
            // The position is captured first and written back after Init, so the new player starts
            // where the old one was.
            var pos = _originalFileReader.CurrentTime;

            // The old player raises its stop event after Stop, so its handler is detached first
            // and listeners do not take the new player for stopped.
            _originalPlayer.PlaybackStopped -= OnOriginalPlayerStopped;
            _originalPlayer.Stop();
            _originalPlayer.Dispose();

            _originalPlayer = new WaveOutEvent { DeviceNumber = _outputDeviceNumber };
            _originalPlayer.Init(_originalFileReader);
            _originalPlayer.PlaybackStopped += OnOriginalPlayerStopped;
            _originalFileReader.CurrentTime = pos;

            if (wasPlayingOriginal)
            {
                _originalPlayer.Play();
            }
        }

        // If processed player is playing, re-route it live
        if (_processedPlayer != null && _processedFileReader != null)
        {
            bool wasPlayingProcessed = IsProcessedPlaying;
            var pos = _processedFileReader.CurrentTime;

            _processedPlayer.PlaybackStopped -= OnProcessedPlayerStopped;
            _processedPlayer.Stop();
            _processedPlayer.Dispose();

            _processedPlayer = new WaveOutEvent { DeviceNumber = _outputDeviceNumber };
            _processedPlayer.Init(_processedFileReader);
            _processedPlayer.PlaybackStopped += OnProcessedPlayerStopped;
            _processedFileReader.CurrentTime = pos;

            if (wasPlayingProcessed)
            {
                _processedPlayer.Play();
            }
        }
    }

    private WaveOutEvent? _originalPlayer;
    private WaveOutEvent? _processedPlayer;
    private AudioFileReader? _originalFileReader;
    private AudioFileReader? _processedFileReader;

    /// <summary>
    /// Volumes are stored here so they outlive reloads, and each new reader gets them in Load.
    /// </summary>
    private float _originalVolume = 0.8f;
    private float _processedVolume = 0.8f;

    public event Action? OriginalPlaybackStopped;
    public event Action? ProcessedPlaybackStopped;
    private void OnOriginalPlayerStopped(object? sender, StoppedEventArgs e) => OriginalPlaybackStopped?.Invoke();
    private void OnProcessedPlayerStopped(object? sender, StoppedEventArgs e) => ProcessedPlaybackStopped?.Invoke();

    /// <summary>
    /// Positions read 0 when nothing is loaded.
    /// </summary>
    public double OriginalCurrentSeconds => _originalFileReader?.CurrentTime.TotalSeconds ?? 0;
    public double ProcessedCurrentSeconds => _processedFileReader?.CurrentTime.TotalSeconds ?? 0;

    /// <summary>
    /// These are false when no player exists, because the null-conditional gives null, which never
    /// equals Playing.
    /// </summary>
    public bool IsOriginalPlaying => _originalPlayer?.PlaybackState == PlaybackState.Playing;
    public bool IsProcessedPlaying => _processedPlayer?.PlaybackState == PlaybackState.Playing;

    /// <summary>
    /// The previous player and reader are always released first. If the path does not exist,
    /// nothing is loaded, and Play, Pause and Seek then do nothing.
    /// </summary>
    public void LoadOriginal(string filePath)
    {
        StopOriginal();
        if (!File.Exists(filePath)) return;
        _originalFileReader = new AudioFileReader(filePath) { Volume = _originalVolume };
        _originalPlayer = new WaveOutEvent { DeviceNumber = _outputDeviceNumber };
        _originalPlayer.Init(_originalFileReader);
        _originalPlayer.PlaybackStopped += OnOriginalPlayerStopped;
    }

    public void LoadProcessed(string filePath)
    {
        StopProcessed();
        if (!File.Exists(filePath)) return;
        _processedFileReader = new AudioFileReader(filePath) { Volume = _processedVolume };
        _processedPlayer = new WaveOutEvent { DeviceNumber = _outputDeviceNumber };
        _processedPlayer.Init(_processedFileReader);
        _processedPlayer.PlaybackStopped += OnProcessedPlayerStopped;
    }

    public void PlayOriginal() => _originalPlayer?.Play();
    public void PauseOriginal() => _originalPlayer?.Pause();
    /// <summary>
    /// The player is stopped and disposed before the reader it plays from. A second call finds null
    /// fields and does nothing.
    /// </summary>
    public void StopOriginal()
    {
        _originalPlayer?.Stop();
        _originalPlayer?.Dispose();
        _originalPlayer = null;
        _originalFileReader?.Dispose();
        _originalFileReader = null;
    }

    public void SeekOriginal(double seconds)
    {
        if (_originalFileReader != null)
        {
            // Seconds are clamped to the track, so negative values go to 0 and values past the end
            // go to the end.
            _originalFileReader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, _originalFileReader.TotalTime.TotalSeconds));
        }
    }

    public void SetOriginalVolume(float volume)
    {
        // The volume is clamped to 0..1 and stored even with no reader loaded, so the next
        // LoadOriginal picks it up.
        _originalVolume = Math.Clamp(volume, 0.0f, 1.0f);
        if (_originalFileReader != null)
        {
            _originalFileReader.Volume = _originalVolume;
        }
    }

    public void PlayProcessed() => _processedPlayer?.Play();
    public void PauseProcessed() => _processedPlayer?.Pause();
    public void StopProcessed()
    {
        _processedPlayer?.Stop();
        _processedPlayer?.Dispose();
        _processedPlayer = null;
        _processedFileReader?.Dispose();
        _processedFileReader = null;
    }

    public void SeekProcessed(double seconds)
    {
        if (_processedFileReader != null)
        {
            _processedFileReader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, _processedFileReader.TotalTime.TotalSeconds));
        }
    }

    public void SetProcessedVolume(float volume)
    {
        _processedVolume = Math.Clamp(volume, 0.0f, 1.0f);
        if (_processedFileReader != null)
        {
            _processedFileReader.Volume = _processedVolume;
        }
    }

    /// <summary>
    /// Releases both playback sides; the static helpers keep no state.
    /// </summary>
    public void Dispose()
    {
        StopOriginal();
        StopProcessed();
    }
}

/// <summary>
/// Describes the output of ProcessAudioAsync; ProcessedFilePath and ProcessedDurationSeconds simply
/// return OutputPath and ProcessedDuration.
/// </summary>
public class AudioProcessResult
{
    public string OutputPath { get; set; } = string.Empty;
    public string ProcessedFilePath => OutputPath;
    public double OriginalDuration { get; set; }
    public double ProcessedDuration { get; set; }
    public double ProcessedDurationSeconds => ProcessedDuration;
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    /// <summary>
    /// Checks the disk on every read, so it turns false if the output file is later removed.
    /// </summary>
    public bool Success => !string.IsNullOrEmpty(OutputPath) && System.IO.File.Exists(OutputPath);
    public string ErrorMessage { get; set; } = string.Empty;
}
