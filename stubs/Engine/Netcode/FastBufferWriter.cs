// Stand-in for the netcode package (Unity.Netcode): FastBufferWriter, the buffer that named
// messages are written into. Values are stored as their raw bytes (little-endian memory
// layout, as the package copies them); Vector3 and Quaternion as their float components.
// Like the package's writer, it is a struct whose copies share one buffer and one position.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        internal sealed class Handle
        {
            internal byte[] Buffer;
            internal int Position;
            internal int Length;
            internal int MaxCapacity;
            internal bool Disposed;
        }

        private readonly Handle m_Handle;

        /// <param name="size">Starting capacity in bytes.</param>
        /// <param name="allocator">Allocator label (kept for the call shape; the bytes are managed).</param>
        /// <param name="maxSize">Largest size the buffer may grow to; below <paramref name="size"/> (the default -1) means it never grows.</param>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            m_Handle = new Handle
            {
                Buffer = new byte[size],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        /// <summary>Current write position in bytes.</summary>
        public int Position => H.Position;

        /// <summary>Copy of the written bytes.</summary>
        public byte[] ToArray()
        {
            Handle h = H;
            byte[] copy = new byte[Math.Max(h.Length, h.Position)];
            Array.Copy(h.Buffer, copy, copy.Length);
            return copy;
        }

        public void Dispose()
        {
            if (m_Handle == null || m_Handle.Disposed) return;
            m_Handle.Disposed = true;
            m_Handle.Buffer = Array.Empty<byte>();
            m_Handle.Position = 0;
            m_Handle.Length = 0;
        }

        /// <summary>Writes an unmanaged value (primitive, enum or plain struct) as its bytes.</summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            int at = Reserve(size);
            Unsafe.WriteUnaligned(ref H.Buffer[at], value);
        }

        /// <summary>Writes a Vector3 as x, y, z floats.</summary>
        public void WriteValueSafe(in Vector3 value)
        {
            int at = Reserve(12);
            byte[] b = H.Buffer;
            Unsafe.WriteUnaligned(ref b[at], value.x);
            Unsafe.WriteUnaligned(ref b[at + 4], value.y);
            Unsafe.WriteUnaligned(ref b[at + 8], value.z);
        }

        /// <summary>Writes a Quaternion as x, y, z, w floats.</summary>
        public void WriteValueSafe(in Quaternion value)
        {
            int at = Reserve(16);
            byte[] b = H.Buffer;
            Unsafe.WriteUnaligned(ref b[at], value.x);
            Unsafe.WriteUnaligned(ref b[at + 4], value.y);
            Unsafe.WriteUnaligned(ref b[at + 8], value.z);
            Unsafe.WriteUnaligned(ref b[at + 12], value.w);
        }

        private Handle H
        {
            get
            {
                if (m_Handle == null) throw new InvalidOperationException("FastBufferWriter was not constructed.");
                if (m_Handle.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
                return m_Handle;
            }
        }

        /// <summary>Makes room for <paramref name="size"/> bytes at the position, growing up to the
        /// maximum capacity, and advances the position; returns where the bytes go.</summary>
        private int Reserve(int size)
        {
            Handle h = H;
            int needed = h.Position + size;
            if (needed > h.Buffer.Length)
            {
                if (needed > h.MaxCapacity)
                    throw new OverflowException("Writing past the end of the buffer");
                int grown = Math.Min(Math.Max(h.Buffer.Length * 2, needed), h.MaxCapacity);
                Array.Resize(ref h.Buffer, grown);
            }
            int at = h.Position;
            h.Position = needed;
            if (needed > h.Length) h.Length = needed;
            return at;
        }
    }
}
