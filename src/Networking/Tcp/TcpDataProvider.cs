using System;

namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// Provides data access in a callback.
    /// </summary>
    public class TcpDataProvider
    {
        /// <summary>
        /// Returns the buffer holding the data received for this request.
        /// </summary>
        public byte[] RawDataBuffer { get; protected set; }

        /// <summary>
        /// Returns the length of the data stored in the raw buffer this request.
        /// </summary>
        public int DataLength { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="refRawDataBuffer">The raw byte array holding the data.</param>
        /// <param name="nDataLength">The data length.</param>
        public TcpDataProvider( byte[] refRawDataBuffer, int nDataLength )
        {
            // The buffer may be the listener's shared receive buffer. It is valid only for
            // DataLength bytes and only until the next data message is read, so use GetSafeBuffer
            // to keep the data.
            RawDataBuffer = refRawDataBuffer;
            DataLength = nDataLength;
        }

        /// <summary>
        /// Returns a resized byte array which is safe to use.
        /// </summary>
        /// <returns>Returns a safe to use buffer.</returns>
        public byte[] GetSafeBuffer()
        {
            // This copies exactly DataLength bytes; for example, 300 bytes of a 10000000-byte
            // buffer give a 300-byte array.
            byte[] arrSafeBuffer = new byte[ DataLength ];
            Array.Copy( RawDataBuffer, arrSafeBuffer, DataLength );
            return arrSafeBuffer;
        }
    }
}
