/*
 * Wraps a native Bebop interface for .NET code. It holds raw pointers to the native interface, its
 * variable lists and environment, and forwards calls to the *_BebopInterface functions. Strings
 * going in are copied into ANSI memory on the unmanaged heap, and strings coming back are read
 * with Marshal.PtrToStringAnsi. Hashtable or single-item input is copied entry by entry into a
 * BebopVariableCollection through copyItemObjectToBVC, with copyMemory either given by the caller
 * or taken from usingPinForData. Dispose follows the standard disposing pattern and releases the
 * native pointers only on the explicit path.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Bebop
{
   // Variable types managed by the .NET compiler; these are used when passing parameters
   // to and from the managed Bebop interface classes.

   public class Managed2DVector
   {
      /// <summary>
      /// Data is untyped, so Type and the shape fields travel with it to describe how it should be
      /// read.
      /// </summary>
      public object Data;
      public string Type;
      public int Rows, Cols, Length;
      public int DataStartIndex;
   }


   public class ManagedVector
   {
      public object Data;
      public string Type;
      public int Length;
      public int DataStartIndex;
   }


   public class ManagedBitVector
   {
      public object Data;
      public int CodeWordLength, Length;
      public bool IsPacked;
      public bool IsLSB;
   }


   public partial class ManagedBebopInterface : IDisposable
   {
      private bool disposed = false;

      // unmanaged Bebop interface pointers
      private unsafe BebopInterface *_interface;
      private unsafe InfcVarListCollection *_infcVarListCollection;
      private unsafe InterfaceVariableList *_infcVarList;

      private Hashtable _parameter;
      private Hashtable _input;
      private Hashtable _output;
      private Hashtable _hardbop;
      private Hashtable _hwsetup;

      private unsafe BebopEnvironmentWrapper *_bebopEnv;
      private unsafe sbyte *_mediator;
      private unsafe sbyte *_workMode;

      /// <summary>
      /// When true, the overloads without a copyMemory argument pass copyMemory as false; when
      /// false, they pass true.
      /// </summary>
      private bool usingPinForData;

      public unsafe void setParallelMode (string paraModeP)
      {
         // The ANSI copy is allocated with StringToHGlobalAnsi and is released only by
         // freeStringToCharPointer.
         sbyte* paraChar = getStringToCharPointer(paraModeP);
         setParallelMode_BebopInterface(_interface, paraChar);
      }

      public unsafe string getMediator()
      {
         // Returns null before a native interface exists, so a null pointer is never dereferenced
         // here.
         if (_interface == null) return null;
         else return Marshal.PtrToStringAnsi(new IntPtr(getMediator_BebopInterface(_interface)));
      }

      public unsafe string getMeasurement ()
      {
         if (_interface == null) return null;
         else return Marshal.PtrToStringAnsi(
            new IntPtr(getMeasurement_BebopInterface(_interface)));
      }

      // Overloaded version of setInputData: default for copyMemory = false.
      [return: MarshalAs(UnmanagedType.U1)]
      public bool setInputData (string id, object item)
      {
         return setInputData(id,item,false);
      }

      // Overloaded version of setInputData: default for copyMemory = false.
      [return: MarshalAs(UnmanagedType.U1)]
      public bool setInputData (Hashtable h)
      {
         return setInputData(h,false);
      }

      [return: MarshalAs(UnmanagedType.U1)]
      public unsafe bool initFPU ()
      {
         // Reports false when there is no native interface, in place of calling
         // initFPU_BebopInterface.
         if (_interface != null) return initFPU_BebopInterface(_interface);
         else return false;
      }

      public unsafe void setDebugLevel (int level)
      {
         setDebugLevel_BebopInterface(_interface, level);
      }

      private unsafe sbyte* getStringToCharPointer (string s)
      {
         // The caller owns this unmanaged block and must pass the returned pointer to
         // freeStringToCharPointer to release it.
         IntPtr cPtr = Marshal.StringToHGlobalAnsi(s);
         return (sbyte *) cPtr.ToPointer();
      }

      private unsafe void freeStringToCharPointer (sbyte *c)
      {
         IntPtr cPtr = new IntPtr (c);
         Marshal.FreeHGlobal (cPtr);
      }

      /* Copy every non-null hashtable entry into the BVC */
      [return: MarshalAs(UnmanagedType.U1)]
      private unsafe bool hashtableToBVCAllocated
         (ref Hashtable h, BebopVariableCollection **bvc, [MarshalAs(UnmanagedType.U1)]
          bool copyMemory)
      {
         IDictionaryEnumerator hashEnum;  //hash iterator
         // Collects the results of every copy; it stays false only if every non-null entry's copy
         // returned false.
         bool noCopy = false;
         hashEnum = h.GetEnumerator();
         while (hashEnum.MoveNext())
         {
            string index = (String)(hashEnum.Key);
            // Entries whose value is null are skipped and never reach the collection.
            object o = h[index];
            if (o != null)
               noCopy = copyItemObjectToBVC(index, o, bvc, copyMemory) | noCopy;
         }
         return noCopy;
      }

      // Overloaded version where copyMemory = false.
      [return: MarshalAs(UnmanagedType.U1)]
      private unsafe bool hashtableToBVCAllocated (ref Hashtable h, BebopVariableCollection **bvc)
      {
         return hashtableToBVCAllocated(ref h, bvc, false);
      }

      // Overloaded version where copyMemory is given by the caller.
      [return: MarshalAs(UnmanagedType.U1)]
      private unsafe bool objectToBVCAllocated(string id, object item, BebopVariableCollection **bvc,
                                               [MarshalAs(UnmanagedType.U1)] bool copyMemory)
      {
         return copyItemObjectToBVC(id, item, bvc, copyMemory);
      }

      // Overloaded version where copyMemory is false or true, based on whether pins are being used.
      [return: MarshalAs(UnmanagedType.U1)]
      private unsafe bool objectToBVCAllocated(string id, object item, BebopVariableCollection **bvc)
      {
         // Example: with usingPinForData true, copyMemory becomes false.
         return copyItemObjectToBVC(id, item, bvc, !usingPinForData);
      }

      // Overloaded version where copyMemory is indicated by pin status.
      [return: MarshalAs(UnmanagedType.U1)]
      private unsafe bool copyItemObjectToBVC(string id, object item, BebopVariableCollection **bvc)
      {
         return copyItemObjectToBVC(id, item, bvc, !usingPinForData); 
      }

      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
         // With disposing false, nothing is released here, so the native pointers are freed only
         // through Dispose().
         if (disposing)
            disposeUnmanagedPointers();
      }

      public void Dispose()
      {
         Dispose(true);
         // Cleanup has already run, so the garbage collector is told to skip finalization for this
         // object.
         GC.SuppressFinalize(this);
      }
   }
}
