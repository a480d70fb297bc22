using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.Core
{
	/// <summary>
	/// Provides simple <see cref="System.IO.Stream"/>" utilities.
	/// </summary>
	sealed class StreamUtils
	{
		/// <summary>
		/// Read from a <see cref="Stream"/> ensuring all the required data is read.
		/// </summary>
		/// <param name="stream">The stream to read.</param>
		/// <param name="buffer">The buffer to fill.</param>
		/// <seealso cref="ReadFully(Stream,byte[],int,int)"/>
		public static void ReadFully(Stream stream, byte[] buffer)
		{
			// Fills the whole buffer from index 0 and throws EndOfStreamException if the stream
			// ends first.
			ReadFully(stream, buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Read from a <see cref="Stream"/>" ensuring all the required data is read.
		/// </summary>
		/// <param name="stream">The stream to read data from.</param>
		/// <param name="buffer">The buffer to store data in.</param>
		/// <param name="offset">The offset at which to begin storing data.</param>
		/// <param name="count">The number of bytes of data to store.</param>
		/// <exception cref="ArgumentNullException">Required parameter is null</exception>
		/// <exception cref="ArgumentOutOfRangeException">offset and or count are less than zero</exception>
		/// <exception cref="ArgumentException">offset + count is greater than the buffer length</exception>
		/// <exception cref="EndOfStreamException">End of stream is encountered before all the data has been read</exception>
		public static void ReadFully(Stream stream, byte[] buffer, int offset, int count)
		{
			if ( stream == null ) {
				throw new ArgumentNullException("stream");
			}

			if ( buffer == null ) {
				throw new ArgumentNullException("buffer");
			}

			// Offset can equal length when buffer and count are 0.
			if ( offset < 0 || offset > buffer.Length ) {
				throw new ArgumentOutOfRangeException("offset");
			}

			if ( count < 0 || (offset+count) > buffer.Length ) {
				throw new ArgumentOutOfRangeException("count");
			}

			// Stream.Read may return fewer bytes than asked for, so this loops until count reaches
			// zero. A zero count reads nothing and returns at once.
			while ( count > 0 ) {
				int readCount = stream.Read(buffer, offset, count);
				// A return of 0 means end of stream. Throwing here keeps a truncated stream from
				// looping forever.
				if ( readCount <= 0 ) {
					throw new EndOfStreamException();
				}
				offset += readCount;
				count -= readCount;
			}
		}

		/// <summary>
		/// Copy the contents of one <see cref="Stream"/> to another.
		/// </summary>
		/// <param name="source">The stream to source data from.</param>
		/// <param name="destination">The stream to write data to.</param>
		/// <param name="buffer">The buffer to use during copying.</param>
		/// <exception cref="ArgumentNullException">Required parameter is null</exception>
		public static void Copy(Stream source, Stream destination, byte[] buffer)
		{
			if ( source == null ) {
				throw new ArgumentNullException("source");
			}

			if ( destination == null ) {
				throw new ArgumentNullException("destination");
			}

			if ( buffer == null ) {
				throw new ArgumentNullException("buffer");
			}

			// Ensure a reasonable size of buffer is used without being prohibitive.
			if ( buffer.Length < 128 ) {
				throw new ArgumentException("Buffer is too small", "buffer");
			}

			bool copying = true;

			while ( copying ) {
				// Each pass asks for a full buffer, but only bytesRead bytes are written, so a
				// short read never copies leftover bytes from an earlier pass.
				int bytesRead = source.Read(buffer, 0, buffer.Length);
				if ( bytesRead > 0 ) {
					destination.Write(buffer, 0, bytesRead);
				}
				else {
					// The flush runs once, after the source reports its end. Neither stream is
					// closed or rewound.
					destination.Flush();
					copying = false;
				}
			}
		}
		
		/// <summary>
		/// The private constructor leaves only the static members usable.
		/// </summary>
		private StreamUtils()
		{
		}
	}
}
