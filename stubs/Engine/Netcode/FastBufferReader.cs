// Stand-in for the netcode package (Unity.Netcode): FastBufferReader, the buffer a named
// message handler reads from. It reads values in the layout FastBufferWriter writes them.
// Like the package's reader, it is a struct whose copies share one buffer and one position;
// reading past the end throws OverflowException.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct FastBufferReader : IDisposable
    {
        internal sealed class Handle
        {
            internal byte[] Buffer;
            internal int Position;
            internal int Length;
            internal bool Disposed;
        }

        private readonly Handle m_Handle;

        /// <summary>A reader over a copy of <paramref name="buffer"/> (from <paramref name="offset"/>,
        /// <paramref name="length"/> bytes; -1 means to the end).</summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || offset > buffer.Length) throw new ArgumentOutOfRangeException(nameof(offset));
            if (length < 0) length = buffer.Length - offset;
            if (offset + length > buffer.Length) throw new ArgumentOutOfRangeException(nameof(length));
            byte[] copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            m_Handle = new Handle { Buffer = copy, Length = length };
        }

        /// <summary>Current read position in bytes.</summary>
        public int Position => H.Position;

        public void Dispose()
        {
            if (m_Handle == null || m_Handle.Disposed) return;
            m_Handle.Disposed = true;
            m_Handle.Buffer = Array.Empty<byte>();
            m_Handle.Position = 0;
            m_Handle.Length = 0;
        }

        /// <summary>Reads an unmanaged value (primitive, enum or plain struct) from its bytes.</summary>
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int at = Take(Unsafe.SizeOf<T>());
            value = Unsafe.ReadUnaligned<T>(ref H.Buffer[at]);
        }

        /// <summary>Reads a Vector3 written as x, y, z floats.</summary>
        public void ReadValueSafe(out Vector3 value)
        {
            int at = Take(12);
            byte[] b = H.Buffer;
            value = new Vector3(
                Unsafe.ReadUnaligned<float>(ref b[at]),
                Unsafe.ReadUnaligned<float>(ref b[at + 4]),
                Unsafe.ReadUnaligned<float>(ref b[at + 8]));
        }

        /// <summary>Reads a Quaternion written as x, y, z, w floats.</summary>
        public void ReadValueSafe(out Quaternion value)
        {
            int at = Take(16);
            byte[] b = H.Buffer;
            value = new Quaternion(
                Unsafe.ReadUnaligned<float>(ref b[at]),
                Unsafe.ReadUnaligned<float>(ref b[at + 4]),
                Unsafe.ReadUnaligned<float>(ref b[at + 8]),
                Unsafe.ReadUnaligned<float>(ref b[at + 12]));
        }

        private Handle H
        {
            get
            {
                if (m_Handle == null) throw new InvalidOperationException("FastBufferReader was not constructed.");
                if (m_Handle.Disposed) throw new ObjectDisposedException(nameof(FastBufferReader));
                return m_Handle;
            }
        }

        private int Take(int size)
        {
            Handle h = H;
            if (h.Position + size > h.Length)
                throw new OverflowException("Reading past the end of the buffer");
            int at = h.Position;
            h.Position += size;
            return at;
        }
    }
}
