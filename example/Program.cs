/*
 * Drives one interface from setup through vector and table input and a measurement read to
 * Dispose, then reads the mediator again.
 */
using System;
using System.Collections;
using Bebop;

// Opens a Bebop interface, sets it up, hands it input data and prints what it reports.
ManagedBebopInterface bebop = new ManagedBebopInterface("example-mediator");
bebop.setDebugLevel(1);
bebop.setParallelMode("threads");
Console.WriteLine(bebop.getMediator());
Console.WriteLine(bebop.initFPU());

// Length 2 from DataStartIndex 1 hands over only the elements 2 and 3.
ManagedVector vector = new ManagedVector { Data = new int[] { 1, 2, 3 }, Type = "int", Length = 2, DataStartIndex = 1 };
Console.WriteLine(bebop.setInputData("a", vector));
Hashtable table = new Hashtable();
table["grid"] = new Managed2DVector { Data = new double[,] { { 1, 2 }, { 3, 4 } }, Type = "double", Rows = 2, Cols = 2, Length = 4 };
// Six packed bits in 8-bit code words fill (6 + 8 - 1) / 8 = 1 byte.
table["bits"] = new ManagedBitVector { Data = new byte[] { 0x2d }, CodeWordLength = 8, Length = 6, IsPacked = true, IsLSB = true };
table["none"] = null;
Console.WriteLine(bebop.setInputData(table, true));
Console.Write(bebop.getMeasurement());

bebop.Dispose();
Console.WriteLine(bebop.getMediator());
