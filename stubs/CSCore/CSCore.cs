// Stand-in for the CSCore audio library (not served here): the calls the voice-file upload makes, doing the work through NAudio.
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CSCore
{
    /// <summary>A source of raw audio bytes in a known format; disposing it closes what it was made from.</summary>
    public interface IWaveSource : IDisposable
    {
        IWaveProvider Provider { get; }
    }

    /// <summary>A source of float samples; disposing it closes what it was made from.</summary>
    public interface ISampleSource : IDisposable
    {
        ISampleProvider Provider { get; }
    }

    internal class WaveSource : IWaveSource
    {
        private readonly IDisposable baseSource;

        public WaveSource(IWaveProvider provider, IDisposable baseSource = null)
        {
            Provider = provider;
            this.baseSource = baseSource;
        }

        public IWaveProvider Provider { get; }

        /// <summary>Disposes the source this one was made from; a decoder's source closes its reader and file.</summary>
        public void Dispose()
        {
            (baseSource ?? Provider as IDisposable)?.Dispose();
        }
    }

    internal class SampleSource : ISampleSource
    {
        private readonly IDisposable baseSource;

        public SampleSource(ISampleProvider provider, IDisposable baseSource)
        {
            Provider = provider;
            this.baseSource = baseSource;
        }

        public ISampleProvider Provider { get; }

        public void Dispose()
        {
            baseSource.Dispose();
        }
    }

    public static class FluentExtensions
    {
        public static ISampleSource ToSampleSource(this IWaveSource source)
        {
            return new SampleSource(source.Provider.ToSampleProvider(), source);
        }

        /// <summary>Mixes two channels down to one; a mono source is returned as it is.</summary>
        public static ISampleSource ToMono(this ISampleSource source)
        {
            return source.Provider.WaveFormat.Channels == 1 ? source : new SampleSource(new StereoToMonoSampleProvider(source.Provider), source);
        }

        public static ISampleSource ChangeSampleRate(this ISampleSource source, int destinationSampleRate)
        {
            return new SampleSource(new WdlResamplingSampleProvider(source.Provider, destinationSampleRate), source);
        }

        /// <summary>Converts the samples to PCM; 16 bits and 32-bit float are supported.</summary>
        public static IWaveSource ToWaveSource(this ISampleSource source, int bits)
        {
            return new WaveSource(bits == 16 ? (IWaveProvider)new SampleToWaveProvider16(source.Provider) : new SampleToWaveProvider(source.Provider), source);
        }
    }

    public static class Extensions
    {
        /// <summary>Reads the source to its end into the stream.</summary>
        public static void WriteToStream(this IWaveSource source, Stream stream)
        {
            byte[] buffer = new byte[source.Provider.WaveFormat.AverageBytesPerSecond];
            int read;
            while ((read = source.Provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, read);
            }
        }
    }
}

namespace CSCore.Codecs
{
    public class CodecFactory
    {
        public static CodecFactory Instance { get; } = new CodecFactory();

        /// <summary>Opens a Wave file directly and anything else (MP3, M4A) through Windows Media Foundation.</summary>
        public IWaveSource GetCodec(string filename)
        {
            if (Path.GetExtension(filename).ToLowerInvariant() == ".wav")
            {
                return new WaveSource(new WaveFileReader(filename));
            }
            return new WaveSource(CoreAudioAPI.MediaFoundationDecoder.Open(filename));
        }
    }
}

namespace CSCore.CoreAudioAPI
{
    /// <summary>Decoding through the Windows audio stack.</summary>
    public static class MediaFoundationDecoder
    {
        public static IWaveProvider Open(string filename)
        {
            return new MediaFoundationReader(filename);
        }
    }
}
