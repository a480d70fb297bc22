// Stand-in for Managed DirectX 9 (it is not the real library): DirectSound. No sound is made. A
// secondary buffer reads its RIFF WAVE data for the sample rate (Frequency) and length; Play and
// Stop set Status.Playing, and a play that does not loop counts as finished once the sound's
// length has passed (at the current frequency), as a real buffer would stop.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel
    {
        Priority = 2,
    }

    [Flags]
    public enum BufferPlayFlags
    {
        Default = 0,
        Looping = 1,
    }

    /// <summary>The sound device.</summary>
    public class Device
    {
        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
            // Only a null owner is checked here; the window and level are not kept, while real
            // DirectSound binds the device to that window at that level.
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
        }
    }

    /// <summary>What a buffer is to be able to do; kept, never acted on.</summary>
    public class BufferDescription
    {
        public bool PrimaryBuffer { get; set; }

        public bool Control3D { get; set; }

        public bool ControlVolume { get; set; }

        public bool ControlFrequency { get; set; }

        public bool GlobalFocus { get; set; }

        public bool Mute3DAtMaximumDistance { get; set; }

        internal BufferDescription Copy()
        {
            return (BufferDescription)MemberwiseClone();
        }
    }

    public struct BufferStatus
    {
        /// <summary>
        /// Playing is the only flag this stub reports; the real BufferStatus also carries others,
        /// such as Looping.
        /// </summary>
        public bool Playing;
    }

    /// <summary>A sound buffer (the primary buffer when made directly).</summary>
    public class Buffer
    {
        private readonly object _sync = new object();
        private readonly BufferDescription _description;
        private readonly int _sampleRate;
        private readonly int _bytesPerSecond;
        private readonly int _dataLength;
        private int _frequency;
        private bool _playing;
        private bool _looping;
        private double _startPosition;
        private readonly Stopwatch _playClock = new Stopwatch();

        /// <summary>A buffer without sound data (the game makes the primary buffer this way).</summary>
        public Buffer(BufferDescription description, Device parent)
            : this(description, parent, 22050, 44100, 0)
        {
        }

        internal Buffer(BufferDescription description, Device parent, int sampleRate, int bytesPerSecond, int dataLength)
        {
            if (description == null)
            {
                throw new ArgumentNullException("description");
            }
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            _description = description.Copy();
            _sampleRate = sampleRate;
            _bytesPerSecond = bytesPerSecond;
            _dataLength = dataLength;
            _frequency = sampleRate;
        }

        internal BufferDescription Description
        {
            get { return _description; }
        }

        internal int SampleRate
        {
            get { return _sampleRate; }
        }

        internal int BytesPerSecond
        {
            get { return _bytesPerSecond; }
        }

        internal int DataLength
        {
            get { return _dataLength; }
        }

        /// <summary>Samples per second; initially the sound data's sample rate.</summary>
        public int Frequency
        {
            get
            {
                lock (_sync)
                {
                    return _frequency;
                }
            }
            set
            {
                // Any positive value is taken, and the description's ControlFrequency is never
                // checked, whereas real DirectSound refuses a frequency change on a buffer made
                // without it.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                lock (_sync)
                {
                    // The part played so far counts at the old frequency.
                    _startPosition = CurrentPosition();
                    if (_playing)
                    {
                        _playClock.Restart();
                    }
                    _frequency = value;
                }
            }
        }

        public BufferStatus Status
        {
            get
            {
                lock (_sync)
                {
                    if (_playing && !_looping && CurrentPosition() >= _dataLength)
                    {
                        _playing = false;
                        _playClock.Reset();
                        _startPosition = _dataLength;
                    }
                    BufferStatus status = new BufferStatus();
                    status.Playing = _playing;
                    return status;
                }
            }
        }

        /// <summary>Moves the play cursor to a byte offset in the sound data.</summary>
        public void SetCurrentPosition(int newPosition)
        {
            if (newPosition < 0)
            {
                throw new ArgumentOutOfRangeException("newPosition");
            }
            lock (_sync)
            {
                _startPosition = Math.Min(newPosition, _dataLength);
                if (_playing)
                {
                    _playClock.Restart();
                }
            }
        }

        /// <summary>Starts (or goes on) playing from the play cursor.</summary>
        public void Play(int priority, BufferPlayFlags flags)
        {
            // No flag check is made for a primary buffer, which real DirectSound plays only with
            // Looping.
            lock (_sync)
            {
                if (_playing)
                {
                    _startPosition = CurrentPosition();
                }
                else if (_startPosition >= _dataLength)
                {
                    _startPosition = 0;
                }
                _looping = (flags & BufferPlayFlags.Looping) != 0;
                _playing = true;
                _playClock.Restart();
            }
        }

        /// <summary>Stops playing; the play cursor stays where it was.</summary>
        public void Stop()
        {
            lock (_sync)
            {
                _startPosition = CurrentPosition();
                _playing = false;
                _playClock.Reset();
            }
        }

        private double CurrentPosition()
        {
            if (!_playing)
            {
                return _startPosition;
            }
            double bytesPerSecond = (double)_bytesPerSecond * _frequency / _sampleRate;
            double position = _startPosition + _playClock.Elapsed.TotalSeconds * bytesPerSecond;
            if (_looping)
            {
                return _dataLength > 0 ? position % _dataLength : 0;
            }
            return Math.Min(position, _dataLength);
        }
    }

    /// <summary>A buffer holding a sound read from a RIFF WAVE file or stream.</summary>
    public class SecondaryBuffer : Buffer
    {
        public SecondaryBuffer(string fileName, BufferDescription desc, Device parent)
            : this(ReadWave(fileName), desc, parent)
        {
        }

        public SecondaryBuffer(Stream source, BufferDescription desc, Device parent)
            : this(ReadWave(source, "stream"), desc, parent)
        {
        }

        private SecondaryBuffer(WaveInfo wave, BufferDescription desc, Device parent)
            : base(desc, parent, wave.SampleRate, wave.BytesPerSecond, wave.DataLength)
        {
        }

        private SecondaryBuffer(SecondaryBuffer source, Device parent)
            : base(source.Description, parent, source.SampleRate, source.BytesPerSecond, source.DataLength)
        {
        }

        /// <summary>A new buffer with the same sound, stopped at the start.</summary>
        public SecondaryBuffer Clone(Device parent)
        {
            return new SecondaryBuffer(this, parent);
        }

        private struct WaveInfo
        {
            public int SampleRate;
            public int BytesPerSecond;
            public int DataLength;
        }

        private static WaveInfo ReadWave(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ReadWave(stream, fileName);
            }
        }

        /// <summary>Reads the "fmt " and "data" chunks of a RIFF WAVE from the stream's current position.</summary>
        private static WaveInfo ReadWave(Stream source, string name)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            try
            {
                BinaryReader reader = new BinaryReader(source, Encoding.ASCII);
                if (new string(reader.ReadChars(4)) != "RIFF")
                {
                    throw new InvalidDataException("no RIFF header");
                }
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE")
                {
                    throw new InvalidDataException("not a WAVE");
                }

                WaveInfo info = new WaveInfo();
                bool haveFormat = false;
                while (true)
                {
                    string chunk = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (size < 0)
                    {
                        throw new InvalidDataException("a chunk has a negative size");
                    }
                    if (chunk == "fmt ")
                    {
                        byte[] format = reader.ReadBytes(size);
                        if (format.Length < 16)
                        {
                            throw new InvalidDataException("the fmt chunk is too short");
                        }
                        info.SampleRate = BitConverter.ToInt32(format, 4);
                        info.BytesPerSecond = BitConverter.ToInt32(format, 8);
                        haveFormat = true;
                    }
                    else if (chunk == "data")
                    {
                        if (!haveFormat)
                        {
                            throw new InvalidDataException("the data chunk comes before the fmt chunk");
                        }
                        info.DataLength = size;
                        break;
                    }
                    else
                    {
                        reader.ReadBytes(size + (size & 1));
                    }
                }

                if (info.SampleRate <= 0 || info.BytesPerSecond <= 0)
                {
                    throw new InvalidDataException("the sample rate or byte rate is not positive");
                }
                return info;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is EndOfStreamException)
            {
                throw new DirectXException(string.Format("Cannot read a RIFF WAVE sound from {0}: {1}.", name, exception.Message), exception);
            }
        }
    }

    /// <summary>The 3D settings of a secondary buffer; kept, never acted on.</summary>
    public class Buffer3D
    {
        public Buffer3D(SecondaryBuffer lpDSBuffer)
        {
            // The buffer's description is never looked at here, while real DirectSound gives 3D
            // settings only for a buffer made with Control3D.
            if (lpDSBuffer == null)
            {
                throw new ArgumentNullException("lpDSBuffer");
            }
            MinDistance = 1f;
            MaxDistance = 1e9f;
        }

        public Vector3 Position { get; set; }

        public float MinDistance { get; set; }

        public float MaxDistance { get; set; }
    }

    /// <summary>The listener's forward and up directions.</summary>
    public struct Listener3DOrientation
    {
        public Vector3 Front;
        public Vector3 Top;

        public Listener3DOrientation(Vector3 front, Vector3 top)
        {
            Front = front;
            Top = top;
        }
    }

    /// <summary>The listener of the primary buffer; kept, never acted on.</summary>
    public class Listener3D
    {
        public Listener3D(Buffer lpDSBPrimary)
        {
            // The buffer's description is never looked at here, while real DirectSound gives a
            // listener only for a primary buffer made with Control3D.
            if (lpDSBPrimary == null)
            {
                throw new ArgumentNullException("lpDSBPrimary");
            }
            RolloffFactor = 1f;
            Orientation = new Listener3DOrientation(new Vector3(0, 0, 1), new Vector3(0, 1, 0));
        }

        public Vector3 Position { get; set; }

        public Listener3DOrientation Orientation { get; set; }

        public float RolloffFactor { get; set; }
    }
}
