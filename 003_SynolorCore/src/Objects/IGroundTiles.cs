/*
 * Gives read, erase and write access to 16-bit ground tile entries addressed by column and row.
 */
namespace Synolor.Core.Objects;

public interface IGroundTiles
{
    ushort EntryAt(int column, int row);
    void Erase(int column, int row);
    void Write(int column, int row, ushort entry);
}
