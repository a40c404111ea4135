/*
 * Wraps native calls reached through a statically imported class: it walks a native buffer of
 * fixed-size rows, submits single rows, and builds and submits a new row from addresses and an
 * interface index. Every checked native status goes through CheckResult, which turns a nonzero
 * code into a Win32Exception.
 */
namespace NetworkTableInterop
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Runtime.InteropServices;
   using System.Net;
   using static hX7gu0pECw9fDF916A8.a0l5mZpLbxjCm4DAF3H;
   internal abstract class RouteTable
   {
      public static IEnumerable<EE0PwuC4MUC1seglFQL> EnumerateEntries()
      {
         IntPtr table = IntPtr.Zero;
         try
         {
            int size = 0;
            // The first call, with a null buffer and a size of zero, is made only to fill in the
            // size needed, and its status is not checked.
            PnNCA0PIy7(IntPtr.Zero, ref size, false);
            table = Marshal.AllocHGlobal(size);
            CheckResult(PnNCA0PIy7(table, ref size, false));
            // The buffer holds a 32-bit row count followed by that many rows packed back to back
            // from offset 4.
            int count = Marshal.ReadInt32(table);
            int rowSize = Marshal.SizeOf<EE0PwuC4MUC1seglFQL>();
            IntPtr row = IntPtr.Add(table, 4);
            for (int index = 0; index < count; index++)
            {
               // Each row is copied into a managed struct before it is yielded, and the finally
               // block frees the buffer only when enumeration ends or the enumerator is disposed.
               EE0PwuC4MUC1seglFQL entry = (EE0PwuC4MUC1seglFQL)Marshal.PtrToStructure(row, typeof(EE0PwuC4MUC1seglFQL));
               row = IntPtr.Add(row, rowSize);
               yield return entry;
            }
         }
         finally
         {
            if (table != IntPtr.Zero)
            {
               Marshal.FreeHGlobal(table);
            }
         }
      }
      public static void ValidateEntry(EE0PwuC4MUC1seglFQL entry)
      {
         CheckResult(WhVCstZHFV(ref entry));
      }
      public static uint ResolveInterfaceIndex(int interfaceIndex)
      {
         fpEu9ICSPity4p6HMeB row = default;
         row.aTuqvmphEw = 2u;
         row.UFfqFw5DTG = (uint)interfaceIndex;
         CheckResult(miBCWmZAH7(ref row));
         return row.rojQ6sTlnb;
      }
      public static EE0PwuC4MUC1seglFQL QueryEntry(object destination, object mask, int interfaceIndex, IPAddress gateway = null)
      {
         // A null gateway is passed on as 0.
         return AddEntry(ConvertToUInt(destination), ConvertToUInt(mask), interfaceIndex, (uint)(gateway != null ? (int)ConvertToUInt(gateway) : 0));
      }
      private static EE0PwuC4MUC1seglFQL AddEntry(uint destination, uint mask, int interfaceIndex, uint gateway)
      {
         EE0PwuC4MUC1seglFQL entry = default;
         entry.nQDqmdsKAO = destination;
         entry.FnyqswZqfe = mask;
         entry.eIjqr3iQMq = gateway;
         entry.tIcq3rE8by = interfaceIndex;
         entry.iLkqG2cKRD = 3;
         entry.y1JqxpACGD = 3;
         EE0PwuC4MUC1seglFQL result = entry;
         // The value read back for this interface index is written into the new row before that
         // row is submitted.
         uint metric = ResolveInterfaceIndex(interfaceIndex);
         result.tsoqBqW8WO = (int)metric;
         CheckResult(iW9CmI78mm(ref result));
         return result;
      }
      internal static void CheckResult(uint status)
      {
         if (status != 0u)
         {
            throw new Win32Exception((int)status);
         }
      }
      internal static uint ConvertToUInt(object address)
      {
         return G9wXHGpAwV2pIxUcQiB.O3s19op955IYfL7tosE.HLTK34HvNj(address);
      }
   }
}
