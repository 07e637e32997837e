/*
 * Draws the setup menu into a MenuPicture. Each paint clears the maps and writes nine setup lines
 * in normal text, plus the chosen value text for rows 4–7. It then rewrites the cursor row in
 * cursor text, places button tiles and composes at the view's brightness.
 */
using System.Collections.Generic;
using System.Linq;
using Synolor.Assets.Pack;
using Synolor.Core.Flow;
using Synolor.Core.Objects;

namespace Synolor.Game;

// Tile bases: 15360 = normal text, 8192 = cursor text, 8229 = solid-block tile.
public sealed class SetupPicture
{
  private static readonly string[] ValueTables =
    ["setup-triggerSpeed", "setup-level", "setup-sound", "setup-brightness"];

  // Button rows: each button spans 3 tiles (left, middle, right).
  private static readonly int[] ButtonWords = [22805, 22837, 22869, 22901];

  public SetupPicture(Pack pack)
  {
    _picture = new MenuPicture(pack, "setup",
      new Dictionary<string, int> { ["bg1"] = -1 });
    _texts = pack.Texts();
  }

  public MenuPicture Picture
  {
    get
    {
      return _picture;
    }
  }

  /// <summary>
  /// First throws if no table has this name.
  /// </summary>
  private List<string> Table(string name)
  {
    return _texts.Tables.First((TextTableInfo t) => t.Name == name).Records;
  }

  public void Paint(SetupView v)
  {
    _picture.ResetMaps();
    List<string> lines = Table("setupLines");
    for (int i = 0; i < 9; i++)
    {
      Text(lines[i], 15360);
      if (i >= 4 && i < 8)
      {
        // Rows 4–7 map to ValueTables by offset, e.g. row 5 reads "setup-level" at index
        // Values[5].
        Text(Table(ValueTables[i - 4])[v.Values[i]], 15360);
      }
    }
    // Skips the cursor highlight when Cursor is past the last line.
    if (v.Cursor < lines.Count)
    {
      Text(lines[v.Cursor], 8192);
      if (v.Cursor >= 4 && v.Cursor < 8)
      {
        Text(Table(ValueTables[v.Cursor - 4])[v.Values[v.Cursor]], 8192);
      }
      // Marks the cursor row's first tile position with the solid block.
      _picture.Put(_texts.Records[lines[v.Cursor]][0].Word, 8229);
    }
    // Buttons: one set of tiles per row, picked by the row's current value.
    List<List<int>> entries = _texts.Tables.First((TextTableInfo t) => t.Name == "setupButtonPictures").Entries;
    for (int i = 0; i < 4; i++)
    {
      for (int k = 0; k < 3; k++)
      {
        _picture.Put(ButtonWords[i] + k, entries[v.Values[i]][k]);
      }
    }
    _picture.Compose([], null, v.Brightness);
  }

  private void Text(string key, int textBase)
  {
    foreach (TextRunInfo run in _texts.Records[key])
    {
      for (int i = 0; i < run.Entries.Count; i++)
      {
        // Entries at or above 65536 are tiles kept as their low 16 bits. Smaller entries get the
        // base OR'd in, e.g. 65 | 15360 = 15425.
        _picture.Put(run.Word + i, run.Entries[i] >= 65536
          ? run.Entries[i] & 65535
          : run.Entries[i] | textBase);
      }
    }
  }

  private readonly MenuPicture _picture;

  private readonly TextsFile _texts;
}
