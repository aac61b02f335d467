/*
 * Wraps a native Bebop interface through P/Invoke. The constructor allocates the mediator string
 * and the native interface, and the setInputData overloads build a native variable collection from
 * managed vectors and pass it on. copyItemObjectToBVC turns element offsets and lengths into bytes
 * and pins each array, either releasing the pin at once when the native side copies or keeping it
 * in _pins. disposeUnmanagedPointers deletes the interface, frees the mediator and releases every
 * kept pin, and the null interface it leaves makes later setInputData calls return false.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bebop
{
   // Unmanaged Bebop types: the native library owns their layout, the wrapper only passes pointers.
   internal struct BebopInterface { }
   internal struct BebopVariableCollection { }
   internal struct BebopEnvironmentWrapper { }
   internal struct InfcVarListCollection { }
   internal struct InterfaceVariableList { }

   public unsafe partial class ManagedBebopInterface
   {
      // arrays handed over without copying stay pinned until Dispose
      private ArrayList _pins = new ArrayList();

      public ManagedBebopInterface (string mediator)
      {
         // The native interface keeps this pointer, so it is freed only on Dispose.
         _mediator = getStringToCharPointer(mediator);
         _interface = new_BebopInterface(_mediator);
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public bool setInputData (string id, object item, [MarshalAs(UnmanagedType.U1)] bool copyMemory)
      {
         if (_interface == null) return false;
         // Left null so the collection is created lazily when the first vector is added.
         BebopVariableCollection *bvc = null;
         objectToBVCAllocated(id, item, &bvc, copyMemory);
         setInputData_BebopInterface(_interface, bvc);
         return true;
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public bool setInputData (Hashtable h, [MarshalAs(UnmanagedType.U1)] bool copyMemory)
      {
         if (_interface == null) return false;
         BebopVariableCollection *bvc = null;
         hashtableToBVCAllocated(ref h, &bvc, copyMemory);
         // a table with no non-null entry fills no collection
         if (bvc != null) setInputData_BebopInterface(_interface, bvc);
         return true;
      }

      // Adds one vector to the collection; true when its data was pinned rather than copied.
      [return: MarshalAs(UnmanagedType.U1)]
      private bool copyItemObjectToBVC(string id, object item, BebopVariableCollection **bvc,
                                       [MarshalAs(UnmanagedType.U1)] bool copyMemory)
      {
         Array data;
         string type;
         // rows starts at 1 so a plain vector is sent with shape 1 x Length, and start stays 0 for
         // bit vectors.
         int start = 0, count, rows = 1, cols;
         if (item is ManagedVector v)
         {
            data = (Array) v.Data;
            type = v.Type;
            start = v.DataStartIndex;
            count = cols = v.Length;
         }
         else if (item is Managed2DVector m)
         {
            data = (Array) m.Data;
            type = m.Type;
            // For a 2D array start indexes the row-major flattened storage, since the pinned
            // address is that of its first element.
            start = m.DataStartIndex;
            count = m.Length;
            rows = m.Rows;
            cols = m.Cols;
         }
         else
         {
            // Anything not matched above is taken as a bit vector; another type makes this cast
            // throw.
            ManagedBitVector b = (ManagedBitVector) item;
            data = (Array) b.Data;
            // packed bits take whole code words
            count = b.IsPacked ? (b.Length + b.CodeWordLength - 1) / b.CodeWordLength : b.Length;
            type = !b.IsPacked ? "bits" : b.IsLSB ? "bits-lsb" : "bits-msb";
            // rows carries the code word length and cols the bit count, so 9 packed bits in 8-bit
            // words give count (9 + 7) / 8 = 2 and shape 8x9.
            rows = b.CodeWordLength;
            cols = b.Length;
         }
         if (*bvc == null) *bvc = new_BebopVariableCollection();
         // Element size in bytes turns start and count into a byte offset and length: an int
         // vector with start 1 and length 2 begins 4 bytes in and spans 8.
         int size = RuntimeHelpers.SizeOf(data.GetType().GetElementType().TypeHandle);
         GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
         add_BebopVariableCollection(*bvc, id, type, (byte *) pin.AddrOfPinnedObject() + start * size,
                                     count * size, rows, cols, copyMemory);
         // A copy leaves the native side no reference to the array, so the pin goes at once;
         // otherwise the native side reads the array in place and it must not move until Dispose.
         if (copyMemory) pin.Free();
         else _pins.Add(pin);
         return !copyMemory;
      }

      private void disposeUnmanagedPointers()
      {
         // The interface is deleted before the mediator and the pins it may point to are released.
         if (_interface != null) delete_BebopInterface(_interface);
         _interface = null;
         freeStringToCharPointer(_mediator);
         _mediator = null;
         foreach (GCHandle pin in _pins) pin.Free();
         _pins.Clear();
      }

      [DllImport("bebop")]
      private static extern BebopInterface *new_BebopInterface (sbyte *mediator);
      [DllImport("bebop")]
      private static extern void delete_BebopInterface (BebopInterface *p);
      [DllImport("bebop")]
      private static extern void setParallelMode_BebopInterface (BebopInterface *p, sbyte *mode);
      [DllImport("bebop")]
      private static extern sbyte *getMediator_BebopInterface (BebopInterface *p);
      [DllImport("bebop")]
      private static extern sbyte *getMeasurement_BebopInterface (BebopInterface *p);
      [DllImport("bebop")]
      [return: MarshalAs(UnmanagedType.U1)]
      private static extern bool initFPU_BebopInterface (BebopInterface *p);
      [DllImport("bebop")]
      private static extern void setDebugLevel_BebopInterface (BebopInterface *p, int level);
      [DllImport("bebop")]
      private static extern void setInputData_BebopInterface (BebopInterface *p, BebopVariableCollection *bvc);
      [DllImport("bebop")]
      private static extern BebopVariableCollection *new_BebopVariableCollection ();
      /// <summary>
      /// bytes is the byte length, not an element count; rows and cols only describe the shape.
      /// </summary>
      [DllImport("bebop")]
      private static extern void add_BebopVariableCollection (BebopVariableCollection *bvc, string id, string type,
         void *data, int bytes, int rows, int cols, [MarshalAs(UnmanagedType.U1)] bool copy);
   }
}
