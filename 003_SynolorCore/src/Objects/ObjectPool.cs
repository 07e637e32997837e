using System.Linq;

namespace Synolor.Core.Objects;

/// Fixed slots of RecordSize-byte records starting at FirstAddress; Pointer marks
/// the allocation head.
public sealed class ObjectPool
{
    public const int RecordSize = 24;
    public ObjectPool(int firstAddress, int count)
    {
        FirstAddress = firstAddress;
        // Every slot starts free because Kind defaults to 0.
        Slots = Enumerable.Range(0, count).Select(_ => new ObjectRecord()).ToArray();
    }
    public int FirstAddress { get; }
    public ObjectRecord[] Slots { get; }
    public int Count => Slots.Length;

    /// Current head pointer (index into <see cref="Slots"/>, not address).
    public int Pointer { get; set; }

    /// <summary>
    /// E.g. firstAddress 0x1000, slot 2 gives 0x1030.
    /// </summary>
    public int AddressOf(int slot) => FirstAddress + slot * RecordSize;

    public void ResetPointer() => Pointer = 0;

    /// Scans down from the last slot until a free slot is found, else returns -1.
    public int AllocateFromEnd()
    {
        // Ignores and never moves Pointer.
        for (int i = Count - 1; i >= 0; i--)
            if (Slots[i].IsFree) return i;
        return -1;
    }

    /// Allocate: starts at Pointer, increments to first free slot, moves pointer there.
    public int Allocate()
    {
        // Once Pointer reaches Count, this returns -1 even if slots are freed, until ResetPointer.
        if (Pointer >= Count) return -1;
        // Slots below Pointer are never rescanned, so a slot freed behind the head is skipped
        // until reset.
        for (int i = Pointer; i < Count; i++)
            if (Slots[i].IsFree) { Pointer = i; return i; }
        Pointer = Count; // sentinel — no more allocations until reset
        return -1;
    }
}
