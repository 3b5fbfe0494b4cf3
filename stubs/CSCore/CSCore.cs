// Stand-in for the CSCore audio library (not served here): the calls the voice-file upload makes, doing the work through NAudio.
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CSCore
{
    /// <summary>A source of raw audio bytes in a known format.</summary>
    public interface IWaveSource
    {
        IWaveProvider Provider { get; }
    }

    /// <summary>A source of float samples.</summary>
    public interface ISampleSource
    {
        ISampleProvider Provider { get; }
    }

    internal class WaveSource : IWaveSource
    {
        public WaveSource(IWaveProvider provider)
        {
            Provider = provider;
        }

        public IWaveProvider Provider { get; }
    }

    internal class SampleSource : ISampleSource
    {
        public SampleSource(ISampleProvider provider)
        {
            Provider = provider;
        }

        public ISampleProvider Provider { get; }
    }

    public static class FluentExtensions
    {
        public static ISampleSource ToSampleSource(this IWaveSource source)
        {
            return new SampleSource(source.Provider.ToSampleProvider());
        }

        /// <summary>Mixes two channels down to one; a mono source is returned as it is.</summary>
        public static ISampleSource ToMono(this ISampleSource source)
        {
            return source.Provider.WaveFormat.Channels == 1 ? source : new SampleSource(new StereoToMonoSampleProvider(source.Provider));
        }

        public static ISampleSource ChangeSampleRate(this ISampleSource source, int destinationSampleRate)
        {
            return new SampleSource(new WdlResamplingSampleProvider(source.Provider, destinationSampleRate));
        }

        /// <summary>Converts the samples to PCM; 16 bits and 32-bit float are supported.</summary>
        public static IWaveSource ToWaveSource(this ISampleSource source, int bits)
        {
            return new WaveSource(bits == 16 ? (IWaveProvider)new SampleToWaveProvider16(source.Provider) : new SampleToWaveProvider(source.Provider));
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
