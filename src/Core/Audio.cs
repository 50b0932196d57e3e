using System;

namespace MxScout.Core
{
    public interface IAudioSink : IDisposable
    {
        /// <summary>
        /// count may be less than samples.Length; only the first count samples are played.
        /// </summary>
        void Write(short[] samples, int count);                 // mono S16 at the sink's own rate
        int QueuedMs { get; }                                   // playout backlog
        /// <summary>
        /// After Flush, samples written and QueuedMs count toward the new session only.
        /// </summary>
        void Flush();                                           // session cut: time and contents belong to the NEXT session
    }

    public interface IAudioSource
    {
        void Pump(IAudioSink sink, float gain);
        void Detach();
        bool HasSound { get; }
        string Describe();
    }

    /// <summary>
    /// Locates one audio block in a buffer by offset and length, with its timestamp.
    /// </summary>
    public struct MxAudio
    {
        public int Offset;
        public int Length;
        public long Ts;
    }
}
