using System;
using System.Runtime.InteropServices;

namespace FileSystemAdapter
{
    /// <summary>
    /// Block of native memory with its size.
    /// </summary>
    public abstract class BufferHandle : IDisposable
    {
        protected IntPtr handle;

        protected Contexts.SizeT size;

        /// <summary>Size of the block in bytes.</summary>
        public Contexts.SizeT GetSize() => size;

        /// <summary>Resizes the block; the content up to the smaller size is kept.</summary>
        public void SetSize(Contexts.SizeT newSize)
        {
            handle = Resize(handle, (int)newSize);
            size = newSize;
        }

        /// <summary>Size of the block in bytes.</summary>
        public long GetLength() => (int)size;

        protected abstract IntPtr Resize(IntPtr block, int newSize);

        protected abstract void Free(IntPtr block);

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                Free(handle);
                handle = IntPtr.Zero;
                size = (Contexts.SizeT)0;
            }
            GC.SuppressFinalize(this);
        }

        public static explicit operator IntPtr(BufferHandle buffer) => buffer.handle;
    }

    /// <summary>
    /// Buffer in memory from the process heap.
    /// </summary>
    public class HeapBuffer : AllocatedBuffer<HeapAllocator>
    {
        public HeapBuffer(Contexts.SizeT size) : base(size)
        {
        }

        /// <summary>Buffer that holds a copy of <paramref name="value"/>.</summary>
        public static HeapBuffer FromStructure<T>(ref T value) where T : struct
        {
            HeapBuffer buffer = new HeapBuffer((Contexts.SizeT)Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, (IntPtr)buffer, false);
            return buffer;
        }
    }

    /// <summary>
    /// Buffer that holds a copy of a byte array.
    /// </summary>
    public class NativeBuffer : HeapBuffer
    {
        public NativeBuffer(byte[] data) : base((Contexts.SizeT)data.Length)
        {
            Marshal.Copy(data, 0, (IntPtr)this, data.Length);
        }
    }

    /// <summary>
    /// Copies managed data to memory that callers free with <see cref="Marshal.FreeHGlobal"/>.
    /// </summary>
    internal static class UnmanagedMemory
    {
        public static IntPtr Allocate(byte[] buffer)
        {
            IntPtr block = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, block, buffer.Length);
            return block;
        }
    }

    internal static class MarshalUtils
    {
        /// <summary>
        /// Writes <paramref name="items"/> one after another, after <paramref name="prefixBytes"/> bytes,
        /// into memory from <paramref name="allocator"/>.
        /// </summary>
        public static IntPtr ToUnmanagedArray<T>(T[] items, Func<int, IntPtr> allocator, out int bytesAllocated, int prefixBytes)
        {
            int itemSize = Marshal.SizeOf<T>();
            bytesAllocated = prefixBytes + itemSize * items.Length;
            IntPtr block = allocator(bytesAllocated);
            for (int i = 0; i < items.Length; i++)
            {
                Marshal.StructureToPtr(items[i], block + prefixBytes + i * itemSize, false);
            }
            return block;
        }
    }

    /// <summary>
    /// Buffer whose memory comes from the <typeparamref name="TMem"/> allocator.
    /// </summary>
    public abstract class AllocatedBuffer<TMem> : BufferHandle where TMem : HeapAllocator, new()
    {
        private static readonly TMem memory = new TMem();

        protected AllocatedBuffer(Contexts.SizeT size)
        {
            this.size = size;
            handle = memory.Allocate((int)size);
        }

        /// <summary>Reads a <typeparamref name="T"/> at <paramref name="offset"/>.</summary>
        public T Read<T>(int offset) where T : struct => Marshal.PtrToStructure<T>(handle + offset);

        protected override IntPtr Resize(IntPtr block, int newSize) => memory.Reallocate(block, newSize);

        protected override void Free(IntPtr block) => memory.Free(block);

        ~AllocatedBuffer()
        {
            if (handle != IntPtr.Zero)
                memory.Free(handle);
        }
    }

    /// <summary>
    /// Allocator of process heap memory.
    /// </summary>
    public class HeapAllocator
    {
        public virtual IntPtr Allocate(int size) => Marshal.AllocHGlobal(Math.Max(size, 1));

        public virtual IntPtr Reallocate(IntPtr block, int size) => Marshal.ReAllocHGlobal(block, Math.Max(size, 1));

        public virtual void Free(IntPtr block) => Marshal.FreeHGlobal(block);
    }
}
