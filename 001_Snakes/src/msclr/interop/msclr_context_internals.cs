/*
 * Converts managed strings into null-terminated native copies whose lifetime is tied to a
 * marshal_context. MarshalString hands each string to MarshalAdapter.marshal_as, which allocates
 * the copy with Module1.malloc and appends a NativeAnsiHandle for it to the context's cleanup
 * list. Disposing the context disposes the listed nodes in insertion order and then empties the
 * list. Each handle class owns one native block, frees it at most once, and falls back to its
 * finalizer when it is never disposed, so returned pointers stay valid only until the context is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    /// <summary>Basisklasse der Aufräum-Knoten eines Marshal-Kontexts.</summary>
    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }

    /// <summary>Kontext, der beim Marshalling angelegte native Speicherblöcke sammelt und gemeinsam freigibt.</summary>
    internal partial class marshal_context : IDisposable
    {
        /// <summary>
        /// Holds one cleanup node per marshalled string; entries are only appended here and are
        /// dropped together when the list is cleared.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        /// <summary>Wandelt eine Zeichenkette in einen nativen Zeichenpuffer, der mit dem Kontext freigegeben wird.</summary>
        public unsafe sbyte* MarshalString(ref string _from)
        {
            // The pointer belongs to the context: the caller must not free it and must not use it
            // after the context is disposed.
            sbyte* result = MarshalAdapter.marshal_as(ref _from, _clean_up_list);
            return result;
        }

        /// <summary>Gibt alle gesammelten Aufräum-Knoten frei.</summary>
        private void ReleaseCleanupList()
        {
            foreach (object node in _clean_up_list)
            {
                // Nodes that do not implement IDisposable are skipped instead of causing an
                // exception.
                IDisposable disposable = node as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            // Emptied, so a second Dispose of the context frees nothing twice.
            _clean_up_list.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseCleanupList();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public partial class MarshalAdapter
        {
            /// <summary>Legt eine nullterminierte ANSI-Kopie mit Module1.malloc an und vermerkt sie in der Aufräumliste.</summary>
            public static unsafe sbyte* marshal_as(ref string _from, LinkedList<object> _clean_up_list)
            {
                // Example: "snake" gives 5 bytes, so 6 bytes are allocated and index 5 receives
                // the terminating zero. A null string throws in GetBytes before anything is
                // allocated.
                byte[] bytes = System.Text.Encoding.Default.GetBytes(_from);
                sbyte* result = (sbyte*)Module1.malloc((uint)bytes.Length + 1);
                Marshal.Copy(bytes, 0, (IntPtr)result, bytes.Length);
                result[bytes.Length] = 0;
                // Registering the handle ties the release of this block to the context's Dispose.
                _clean_up_list.AddLast(new NativeAnsiHandle(result));
                return result;
            }
        }
    }

    /// <summary>Hält einen nativen ANSI-Zeichenpuffer und gibt ihn beim Freigeben frei.</summary>
    internal class NativeAnsiHandle : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        public unsafe NativeAnsiHandle(sbyte* ptr)
        {
            _ptr = ptr;
        }

        /// <summary>
        /// Runs only if Dispose was never called, and then frees the block through the same
        /// null-checked path.
        /// </summary>
        ~NativeAnsiHandle()
        {
            Dispose(false);
        }

        private void DestroyHandle()
        {
            FreeNativeBlock();
        }

        private unsafe void FreeNativeBlock()
        {
            if (_ptr != null)
            {
                Module1.ReleaseBlock((void*)_ptr);
                // Clearing the pointer makes a second Dispose call a no-op.
                _ptr = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyHandle();
            }
            else
            {
                FreeNativeBlock();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>Hält eine in den globalen Speicher kopierte Unicode-Zeichenkette und gibt sie beim Freigeben frei.</summary>
    internal class UnicodeStringHandle : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnicodeStringHandle(char** _to_object, string _from_object)
        {
            // Allocates a null-terminated UTF-16 copy in global memory and writes its address into
            // the caller's slot, so the caller receives the buffer that this handle will free.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        ~UnicodeStringHandle()
        {
            Dispose(false);
        }

        private void DestroyHandle()
        {
            FreeNativeString();
        }

        private void FreeNativeString()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyHandle();
            }
            else
            {
                FreeNativeString();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
