/*
 * Exercises the wrapper's lifetime, pinned versus copied input, and table input with mixed shapes
 * and a null entry.
 */
using System.Collections;
using Bebop;
using Xunit;

public class BebopInterfaceTests
{
   [Fact]
   public void opensAndDisposes()
   {
      ManagedBebopInterface bebop = new ManagedBebopInterface("med");
      bebop.setParallelMode("threads");
      Assert.Equal("med", bebop.getMediator());
      Assert.True(bebop.initFPU());
      bebop.Dispose();
      // the debug level is the library's, so it may be set after Dispose
      bebop.setDebugLevel(0);
      // Dispose clears the interface and mediator, so getters return null or false and input is
      // refused.
      Assert.Null(bebop.getMediator());
      Assert.False(bebop.initFPU());
      Assert.False(bebop.setInputData("a", new ManagedVector { Data = new int[] { 1 }, Type = "int", Length = 1 }));
      Assert.Null(bebop.getMeasurement());
   }

   [Fact]
   public void vectorIsPinnedOrCopied()
   {
      using ManagedBebopInterface bebop = new ManagedBebopInterface("med");
      int[] pinned = { 1, 2, 3 };
      int[] copied = { 4, 5 };
      Assert.True(bebop.setInputData("a", new ManagedVector { Data = pinned, Type = "int", Length = 2, DataStartIndex = 1 }));
      Assert.True(bebop.setInputData("b", new ManagedVector { Data = copied, Type = "int", Length = 2 }, true));
      // The pinned change shows up in the measurement and the copied one does not.
      pinned[2] = 9;
      copied[0] = 9;
      // Each line gives id, type, rows x cols and the bytes in hex, so the ints 2 and 9 appear as
      // 02000000 and 09000000.
      Assert.Equal("a int 1x2 0200000009000000\nb int 1x2 0400000005000000\n", bebop.getMeasurement());
   }

   [Fact]
   public void tableHandsOverShapesAndSkipsNull()
   {
      using ManagedBebopInterface bebop = new ManagedBebopInterface("med");
      Hashtable h = new Hashtable();
      h["m"] = new Managed2DVector { Data = new short[,] { { 1, 2 }, { 3, 4 } }, Type = "short", Rows = 2, Cols = 2, Length = 4 };
      h["bits"] = new ManagedBitVector { Data = new byte[] { 0x2d, 0x01 }, CodeWordLength = 8, Length = 9, IsPacked = true };
      h["none"] = null;
      Assert.True(bebop.setInputData(h));
      // Hashtable order is unspecified, so lines are matched with Contains and only the null entry
      // is missing.
      string[] lines = bebop.getMeasurement().TrimEnd('\n').Split('\n');
      Assert.Equal(2, lines.Length);
      Assert.Contains("m short 2x2 0100020003000400", lines);
      // IsLSB left unset gives bits-msb, and 9 bits fill two bytes.
      Assert.Contains("bits bits-msb 8x9 2d01", lines);
   }
}
