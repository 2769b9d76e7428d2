/*
 * Hands out pairs of consecutive ports from a fixed range, with each pair tracked as one bit in a
 * BitArray guarded by a lock. A caller gets the even base port of a pair from AllocatePortPair and
 * must give that same value back to FreePortPair. PortManager exposes one shared allocator for
 * media ports.
 */
using System;
using System.Collections;

using System.Linq;

namespace Quabelix.Gateway.Media
{
  static class PortManager
  {
    /// <summary>
    /// The shared media range covers ports 50000 through 54095 (2048 pairs of 2 ports each).
    /// </summary>
    public static IPortPairAllocator MediaPortPairAllocator { get; } = new PortPairAllocator(MediaBasePort, MediaNumPortPairs);

    private const ushort MediaBasePort = 50000;
    private const ushort MediaNumPortPairs = 2048;
  }

  public class PortPairAllocator : IPortPairAllocator
  {
    public PortPairAllocator(ushort basePort, ushort numPortPairs)
    {
      // With an odd base, every returned pair would start on an odd port, and FreePortPair's even
      // check would then reject all of them.
      if ((basePort % 2) != 0)
      {
        throw new InvalidOperationException("Base port must be multiple of 2");
      }

      this.basePort = basePort;
      allocatedPortPairs = new BitArray(numPortPairs);
    }

    public ushort AllocatePortPair()
    {
      lock (syncLock)
      {
        // First-fit scan: it pairs each bit with its index and takes the lowest clear one, so a
        // freed low pair is handed out again before any higher one.
        foreach ((int i, bool value) in allocatedPortPairs.OfType<bool>().Select((value, i) => (i, value)))
        {
          if (!value)
          {
            allocatedPortPairs[i] = true;
            // Index i maps to base port basePort + 2i. For example, index 3 with base 50000 gives
            // the pair 50006/50007.
            return (ushort)(basePort + i * 2);
          }
        }
      }

      // Reached only when every bit is already set.
      throw new System.Exception("Unable to allocate port pair!");
    }

    public void FreePortPair(ushort portPairBase)
    {
      if ((portPairBase % 2) != 0)
      {
        throw new InvalidOperationException(string.Format("Called FreePortPair with invalid port pair base {0}", portPairBase));
      }

      // Inverse of the mapping in AllocatePortPair. It is negative for a port below basePort,
      // which the range check below rejects.
      int portPairIndex = (portPairBase - basePort) / 2;

      lock (syncLock)
      {
        if (portPairBase < basePort || portPairIndex >= allocatedPortPairs.Count)
        {
          throw new InvalidOperationException(
            string.Format("Attempted to free port pair ({0}, {1}) outside of port range {2}-{3}",
                            portPairBase, portPairBase + 1, basePort, basePort + (allocatedPortPairs.Count * 2)));
        }

        // Freeing the same pair twice throws on the second call.
        if (!allocatedPortPairs[portPairIndex])
        {
          throw new InvalidOperationException(
            string.Format("Attempted to free non-allocated port pair ({0}, {1})", portPairBase, portPairBase + 1));
        }

        allocatedPortPairs[portPairIndex] = false;
      }
    }

    private readonly ushort basePort;
    private readonly BitArray allocatedPortPairs;
    private readonly object syncLock = new object();
  }
}
