// Stand-in for Unity Netcode for GameObjects: FastBufferWriter, FastBufferReader, BufferSerializer
// and IReaderWriter. Real byte buffers, little-endian, with Netcode's wire formats: a string is a
// uint character count then the characters (two bytes each, or one with oneByteChars), an array is
// an int element count then the elements. A struct copy shares its buffer, as in Netcode. The
// unchecked Write*/Read* calls must stay inside the span reserved by TryBeginWrite/TryBeginRead
// (Netcode checks this in development builds; the stand-in always checks).
using System;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // Marker parameter type picking the primitive overloads, as in Netcode.
        public struct ForPrimitives { }

        internal sealed class Handle
        {
            public byte[] Buffer;
            public int Position;
            public int Length;
            public int MaxCapacity;
            public int AllowedWriteMark;
        }

        internal Handle m_Handle;

        /// <summary>
        /// The buffer is a managed byte array, so the Allocator argument is ignored and skipping
        /// Dispose leaves nothing to free. Netcode's writer allocates native memory that Dispose
        /// must release.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            m_Handle = new Handle
            {
                Buffer = new byte[Math.Max(size, 0)],
                MaxCapacity = maxSize < size ? size : maxSize
            };
        }

        public int Position => m_Handle.Position;
        public int Length => Math.Max(m_Handle.Length, m_Handle.Position);
        public int Capacity => m_Handle.Buffer.Length;

        /// <summary>
        /// Dispose only empties the shared handle, so every copy of this struct then sees an empty
        /// buffer and later writes throw OverflowException. Netcode's writer frees its memory here.
        /// </summary>
        public void Dispose()
        {
            if (m_Handle == null) return;
            m_Handle.Buffer = new byte[0];
            m_Handle.Position = m_Handle.Length = m_Handle.AllowedWriteMark = m_Handle.MaxCapacity = 0;
        }

        public void Seek(int where)
        {
            where = Math.Min(where, Capacity);
            // Seeking back keeps what was written further on: Length is the furthest point reached.
            m_Handle.Length = Length;
            m_Handle.Position = where;
        }

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            Array.Copy(m_Handle.Buffer, copy, copy.Length);
            return copy;
        }

        // Grows the buffer (doubling, up to MaxCapacity) so that bytes more bytes fit after Position.
        private bool Ensure(int bytes)
        {
            int needed = m_Handle.Position + bytes;
            if (needed <= Capacity) return true;
            if (needed > m_Handle.MaxCapacity) return false;
            int size = Math.Max(Capacity, 1);
            while (size < needed) size *= 2;
            size = Math.Min(size, m_Handle.MaxCapacity);
            Array.Resize(ref m_Handle.Buffer, size);
            return true;
        }

        public bool TryBeginWrite(int bytes)
        {
            if (!Ensure(bytes)) return false;
            m_Handle.AllowedWriteMark = m_Handle.Position + bytes;
            return true;
        }

        private void CheckReserved(int bytes)
        {
            if (m_Handle.Position + bytes > m_Handle.AllowedWriteMark)
                throw new OverflowException("Attempted to write without first calling TryBeginWrite()");
        }

        private void Reserve(int bytes)
        {
            if (!TryBeginWrite(bytes)) throw new OverflowException("Writing past the end of the buffer");
        }

        private void Put(ReadOnlySpan<byte> bytes)
        {
            bytes.CopyTo(new Span<byte>(m_Handle.Buffer, m_Handle.Position, bytes.Length));
            m_Handle.Position += bytes.Length;
        }

        // Bytes of an unmanaged value, little-endian.
        public static byte[] BytesOf<T>(in T value) where T : unmanaged
        {
            T copy = value;
            byte[] bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).ToArray();
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        public void WriteByte(byte value)
        {
            CheckReserved(1);
            m_Handle.Buffer[m_Handle.Position++] = value;
        }

        public void WriteByteSafe(byte value)
        {
            Reserve(1);
            m_Handle.Buffer[m_Handle.Position++] = value;
        }

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            byte[] bytes = BytesOf(value);
            Reserve(bytes.Length);
            Put(bytes);
        }

        // Any unmanaged value (Netcode has separate overloads for enums, structs and Unity's maths
        // types; the bytes are the same).
        public void WriteUnmanagedSafe<T>(in T value) where T : unmanaged
        {
            byte[] bytes = BytesOf(value);
            Reserve(bytes.Length);
            Put(bytes);
        }

        /// <summary>
        /// Space is reserved for one element at a time here, so running out of room throws after
        /// the count and the first elements are already written. Netcode reserves the count and all
        /// elements in one step and writes nothing when they do not fit.
        /// </summary>
        public void WriteValueSafe<T>(T[] array, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            int count = array.Length;
            WriteValueSafe(count);
            foreach (T item in array) WriteValueSafe(item);
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Reserve(GetWriteSize(s, oneByteChars));
            WriteString(s, oneByteChars);
        }

        private void WriteString(string s, bool oneByteChars)
        {
            Put(BytesOf((uint)s.Length));
            if (oneByteChars)
            {
                foreach (char c in s) m_Handle.Buffer[m_Handle.Position++] = (byte)c;
            }
            else
            {
                foreach (char c in s) Put(BytesOf((ushort)c));
            }
        }

        public static int GetWriteSize(string s, bool oneByteChars = false) => sizeof(uint) + s.Length * (oneByteChars ? 1 : sizeof(char));
    }

    public struct FastBufferReader : IDisposable
    {
        internal sealed class Handle
        {
            public byte[] Buffer;
            public int Position;
            public int Length;
            public int AllowedReadMark;
        }

        internal Handle m_Handle;

        // The reader gets its own copy of the bytes, as Netcode's does with Allocator.Temp and the
        // other allocators.
        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        /// <summary>
        /// As with the writer overload, Allocator.None still copies here. In Netcode it makes the
        /// reader use the source's memory without copying it.
        /// </summary>
        public FastBufferReader(FastBufferReader reader, Allocator allocator, int length = -1, int offset = 0)
            : this(reader.ToArray(), allocator, length, offset) { }

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (length == -1) length = buffer.Length - offset;
            var copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            m_Handle = new Handle { Buffer = copy, Length = length };
        }

        public bool IsInitialized => m_Handle != null;
        public int Position => m_Handle.Position;
        public int Length => m_Handle.Length;

        public void Dispose()
        {
            if (m_Handle == null) return;
            m_Handle.Buffer = new byte[0];
            m_Handle.Position = m_Handle.Length = m_Handle.AllowedReadMark = 0;
        }

        public void Seek(int where) => m_Handle.Position = Math.Max(0, Math.Min(where, m_Handle.Length));

        public byte[] ToArray()
        {
            var copy = new byte[m_Handle.Length];
            Array.Copy(m_Handle.Buffer, copy, copy.Length);
            return copy;
        }

        public bool TryBeginRead(int bytes)
        {
            if (m_Handle.Position + bytes > m_Handle.Length) return false;
            m_Handle.AllowedReadMark = m_Handle.Position + bytes;
            return true;
        }

        private void CheckReserved(int bytes)
        {
            if (m_Handle.Position + bytes > m_Handle.AllowedReadMark)
                throw new OverflowException("Attempted to read without first calling TryBeginRead()");
        }

        private void Reserve(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
        }

        private ReadOnlySpan<byte> Take(int bytes)
        {
            var span = new ReadOnlySpan<byte>(m_Handle.Buffer, m_Handle.Position, bytes);
            m_Handle.Position += bytes;
            return span;
        }

        private static T ValueOf<T>(ReadOnlySpan<byte> bytes) where T : unmanaged
        {
            if (BitConverter.IsLittleEndian) return MemoryMarshal.Read<T>(bytes);
            byte[] reversed = bytes.ToArray();
            Array.Reverse(reversed);
            return MemoryMarshal.Read<T>(reversed);
        }

        public void ReadByte(out byte value)
        {
            CheckReserved(1);
            value = m_Handle.Buffer[m_Handle.Position++];
        }

        public void ReadByteSafe(out byte value)
        {
            Reserve(1);
            value = m_Handle.Buffer[m_Handle.Position++];
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            value = ReadUnmanagedSafe<T>();
        }

        public T ReadUnmanagedSafe<T>() where T : unmanaged
        {
            int size = SizeOf<T>();
            Reserve(size);
            return ValueOf<T>(Take(size));
        }

        // Managed size of an unmanaged type (bool and char are 1 and 2 bytes, as written).
        public static unsafe int SizeOf<T>() where T : unmanaged => sizeof(T);

        /// <summary>
        /// Elements are read one at a time, so a short buffer throws partway, with Position already
        /// past the count and some elements. Netcode checks that there is room for all elements
        /// before reading any.
        /// </summary>
        public void ReadValueSafe<T>(out T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            ReadValueSafe(out int count);
            if (count < 0) throw new OverflowException("Reading past the end of the buffer");
            value = new T[count];
            for (int i = 0; i < count; i++) ReadValueSafe(out value[i]);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            Reserve(sizeof(uint));
            uint count = ValueOf<uint>(Take(sizeof(uint)));
            if (count > int.MaxValue / 2) throw new OverflowException("Reading past the end of the buffer");
            Reserve((int)count * (oneByteChars ? 1 : 2));
            s = ReadChars((int)count, oneByteChars);
        }

        private string ReadChars(int count, bool oneByteChars)
        {
            var sb = new StringBuilder(count);
            for (int i = 0; i < count; i++)
                sb.Append(oneByteChars ? (char)m_Handle.Buffer[m_Handle.Position++] : (char)ValueOf<ushort>(Take(2)));
            return sb.ToString();
        }
    }

    // What BufferSerializer<T> reads from or writes to.
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
        void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>;
    }

    // Reading side of a BufferSerializer (internal in Netcode).
    public struct BufferSerializerReader : IReaderWriter
    {
        private FastBufferReader m_Reader;
        public BufferSerializerReader(FastBufferReader reader) { m_Reader = reader; }
        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => m_Reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => m_Reader.ReadValueSafe(out value);
    }

    // Writing side of a BufferSerializer (internal in Netcode).
    public struct BufferSerializerWriter : IReaderWriter
    {
        private FastBufferWriter m_Writer;
        public BufferSerializerWriter(FastBufferWriter writer) { m_Writer = writer; }
        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => m_Writer;
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => m_Writer.WriteValueSafe(value);
    }

    // One serialization routine for both directions: IsReader tells which way it runs.
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter m_Implementation;
        public BufferSerializer(TReaderWriter implementation) { m_Implementation = implementation; }
        public bool IsReader => m_Implementation.IsReader;
        public bool IsWriter => m_Implementation.IsWriter;
        public FastBufferReader GetFastBufferReader() => m_Implementation.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => m_Implementation.GetFastBufferWriter();
        /// <summary>
        /// Only the primitive overload of SerializeValue exists here. Netcode's BufferSerializer
        /// also has overloads for strings, arrays, INetworkSerializable structs and other types.
        /// </summary>
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => m_Implementation.SerializeValue(ref value);
    }
}
