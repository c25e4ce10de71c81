/*
 * Keeps one open native database handle plus one shared read-options and one write-options object
 * per Database. Single puts and deletes are wrapped in one-item WriteBatch objects. Write replays
 * a batch's queued operations into a native batch and commits them together. Reads copy every
 * native key and value into managed arrays before the native buffer is freed or the iterator
 * moves. Every native error pointer passes through Native.Check, which turns it into a
 * LevelDb.Exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Base;

// LevelDb: a thin binding over the LevelDB C API (leveldb/c.h, Debian's libleveldb1d; Mono maps "leveldb" to
// libleveldb.so.1d in App.config), with the members its callers use (HttpCache, Analytics' EventManager,
// QuameRio's ImageCache). Keys are kept in byte order; an enumeration reads a snapshot, so entries may be
// deleted while enumerating.
namespace LevelDb
{
    /// <summary>
    /// Carries the message text of a native error string.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    public sealed class Database : IDisposable, IEnumerable<KeyValuePair<byte[], ByteBuffer>>
    {
        /// <summary>
        /// Becomes IntPtr.Zero after Dispose, which is how a second Dispose is detected.
        /// </summary>
        private IntPtr _db;
        private readonly IntPtr _readoptions = Native.leveldb_readoptions_create();
        private readonly IntPtr _writeoptions = Native.leveldb_writeoptions_create();

        // Opens the database in the folder path, creating it when missing.
        public Database(string path)
        {
            // The options object is needed only for the open call and is destroyed right after it,
            // before any error is thrown.
            var options = Native.leveldb_options_create();
            Native.leveldb_options_set_create_if_missing(options, 1);
            IntPtr err;
            _db = Native.leveldb_open(options, path, out err);
            Native.leveldb_options_destroy(options);
            Native.Check(err);
        }

        public bool TryGetValue(byte[] key, out ByteBuffer value)
        {
            UIntPtr len;
            IntPtr err;
            // The key is passed with an explicit length, so it may contain zero bytes.
            var p = Native.leveldb_get(_db, _readoptions, key, (UIntPtr)key.Length, out len, out err);
            Native.Check(err);
            // A zero pointer means the key is absent. The value is copied into a managed array
            // first, because the native buffer is freed on the next line.
            value = p == IntPtr.Zero ? null : ByteBuffer.Get(Native.Copy(p, len));
            Native.leveldb_free(p);
            return value != null;
        }

        public void Put(byte[] key, byte[] value)
        {
            // A one-operation batch, so single writes take the same path as batched ones.
            var batch = new WriteBatch();
            batch.Put(key, value);
            Write(batch);
        }

        public void Delete(byte[] key)
        {
            var batch = new WriteBatch();
            batch.Delete(key);
            Write(batch);
        }

        // Applies the batch's puts and deletes at once.
        public void Write(WriteBatch batch)
        {
            var b = Native.leveldb_writebatch_create();
            try
            {
                foreach (var op in batch.Ops)
                {
                    // A null value marks a delete. Item3 lets a ByteBuffer write only its first
                    // Length bytes of Data.
                    if (op.Item2 == null)
                        Native.leveldb_writebatch_delete(b, op.Item1, (UIntPtr)op.Item1.Length);
                    else
                        Native.leveldb_writebatch_put(b, op.Item1, (UIntPtr)op.Item1.Length, op.Item2, (UIntPtr)op.Item3);
                }
                IntPtr err;
                Native.leveldb_write(_db, _writeoptions, b, out err);
                Native.Check(err);
            }
            finally
            {
                // The native batch is freed whether the write succeeds or throws.
                Native.leveldb_writebatch_destroy(b);
            }
        }

        // The entries whose keys start with prefix, in key order.
        public IEnumerable<KeyValuePair<byte[], ByteBuffer>> LoadPrefixedBy(byte[] prefix)
        {
            // This is an iterator method, so nothing native is created until enumeration starts.
            // The native iterator is destroyed when the enumeration ends or its enumerator is
            // disposed.
            var it = Native.leveldb_create_iterator(_db, _readoptions);
            try
            {
                // Seek lands on the first key greater than or equal to prefix in byte order.
                for (Native.leveldb_iter_seek(it, prefix, (UIntPtr)prefix.Length); Native.leveldb_iter_valid(it) != 0; Native.leveldb_iter_next(it))
                {
                    UIntPtr klen, vlen;
                    var key = Native.Copy(Native.leveldb_iter_key(it, out klen), klen);
                    // Keys are sorted, so the first key without the prefix ends the range. With
                    // prefix {1} and keys {1,5} then {2}, {1,5} is returned and {2} stops the
                    // loop. An empty prefix matches every key.
                    if (key.Length < prefix.Length || !new ArraySegment<byte>(key, 0, prefix.Length).SequenceEqual(prefix))
                        yield break;
                    // Both buffers belong to the iterator and change on the next step, so they are
                    // copied before yielding.
                    yield return new KeyValuePair<byte[], ByteBuffer>(key, ByteBuffer.Get(Native.Copy(Native.leveldb_iter_value(it, out vlen), vlen)));
                }
                IntPtr err;
                Native.leveldb_iter_get_error(it, out err);
                Native.Check(err);
            }
            finally
            {
                Native.leveldb_iter_destroy(it);
            }
        }

        public IEnumerator<KeyValuePair<byte[], ByteBuffer>> GetEnumerator()
        {
            // The empty prefix makes LoadPrefixedBy visit every entry in key order.
            return LoadPrefixedBy(new byte[0]).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            // Later calls return here, so the handles are closed and destroyed only once.
            if (_db == IntPtr.Zero)
                return;
            Native.leveldb_close(_db);
            _db = IntPtr.Zero;
            Native.leveldb_readoptions_destroy(_readoptions);
            Native.leveldb_writeoptions_destroy(_writeoptions);
        }
    }

    // Puts and deletes collected to be applied together by Database.Write.
    public sealed class WriteBatch : IDisposable
    {
        // key, value (null: delete), value length
        internal readonly List<Tuple<byte[], byte[], int>> Ops = new List<Tuple<byte[], byte[], int>>();

        public void Put(byte[] key, byte[] value)
        {
            // value must not be null, because its Length is read here. Deletes go through Delete.
            Ops.Add(Tuple.Create(key, value, value.Length));
        }

        public void Put(byte[] key, ByteBuffer value)
        {
            // The whole Data array is queued, but only value.Length bytes of it will be written.
            Ops.Add(Tuple.Create(key, value.Data, value.Length));
        }

        public void Delete(byte[] key)
        {
            // The null value is the delete marker that Database.Write checks.
            Ops.Add(Tuple.Create(key, (byte[])null, 0));
        }

        public void Dispose()
        {
        }
    }

    internal static class Native
    {
        private const string Lib = "leveldb";

        internal static void Check(IntPtr err)
        {
            // A zero error pointer means the native call succeeded.
            if (err == IntPtr.Zero)
                return;
            var msg = Marshal.PtrToStringAnsi(err);
            // The message string is read before the native error string is freed.
            leveldb_free(err);
            throw new Exception(msg);
        }

        internal static byte[] Copy(IntPtr p, UIntPtr len)
        {
            // The native length is cast to int, so values must fit in an int-sized managed array.
            var ret = new byte[(int)len];
            Marshal.Copy(p, ret, 0, ret.Length);
            return ret;
        }

        [DllImport(Lib)] internal static extern IntPtr leveldb_options_create();
        [DllImport(Lib)] internal static extern void leveldb_options_destroy(IntPtr options);
        [DllImport(Lib)] internal static extern void leveldb_options_set_create_if_missing(IntPtr options, byte v);
        [DllImport(Lib)] internal static extern IntPtr leveldb_readoptions_create();
        [DllImport(Lib)] internal static extern void leveldb_readoptions_destroy(IntPtr options);
        [DllImport(Lib)] internal static extern IntPtr leveldb_writeoptions_create();
        [DllImport(Lib)] internal static extern void leveldb_writeoptions_destroy(IntPtr options);
        [DllImport(Lib)] internal static extern IntPtr leveldb_open(IntPtr options, string name, out IntPtr errptr);
        [DllImport(Lib)] internal static extern void leveldb_close(IntPtr db);
        [DllImport(Lib)] internal static extern void leveldb_free(IntPtr ptr);
        [DllImport(Lib)] internal static extern IntPtr leveldb_get(IntPtr db, IntPtr options, byte[] key, UIntPtr keylen, out UIntPtr vallen, out IntPtr errptr);
        [DllImport(Lib)] internal static extern void leveldb_write(IntPtr db, IntPtr options, IntPtr batch, out IntPtr errptr);
        [DllImport(Lib)] internal static extern IntPtr leveldb_writebatch_create();
        [DllImport(Lib)] internal static extern void leveldb_writebatch_destroy(IntPtr batch);
        [DllImport(Lib)] internal static extern void leveldb_writebatch_put(IntPtr batch, byte[] key, UIntPtr klen, byte[] val, UIntPtr vlen);
        [DllImport(Lib)] internal static extern void leveldb_writebatch_delete(IntPtr batch, byte[] key, UIntPtr klen);
        [DllImport(Lib)] internal static extern IntPtr leveldb_create_iterator(IntPtr db, IntPtr options);
        [DllImport(Lib)] internal static extern void leveldb_iter_destroy(IntPtr it);
        [DllImport(Lib)] internal static extern void leveldb_iter_seek(IntPtr it, byte[] key, UIntPtr klen);
        [DllImport(Lib)] internal static extern byte leveldb_iter_valid(IntPtr it);
        [DllImport(Lib)] internal static extern void leveldb_iter_next(IntPtr it);
        [DllImport(Lib)] internal static extern IntPtr leveldb_iter_key(IntPtr it, out UIntPtr klen);
        [DllImport(Lib)] internal static extern IntPtr leveldb_iter_value(IntPtr it, out UIntPtr vlen);
        [DllImport(Lib)] internal static extern void leveldb_iter_get_error(IntPtr it, out IntPtr errptr);
    }
}
