/*
 * Paints one weapon-select state into a MenuPicture. Each Paint resets the maps, then writes tile
 * words for the option panels, the named player slots, the stage sign, the optional preview and
 * the optional label. It finishes by composing the sprites with a per-scanline function that marks
 * the highlighted band. Tile words put a high byte, shifted left by 8, above a low byte.
 */
using Synolor.Assets.Pack;
using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>
/// The weapon-select screen: backdrop/highs/options/names/characters drawn into the BG3 map
/// </summary>
public sealed class WeaponSelectPicture
{
    readonly MenuPicture _picture;
    readonly WeaponSelectionFile _file;
    public WeaponSelectPicture(Pack pack)
    {
        _picture = new MenuPicture(pack, "weapon",
            new Dictionary<string, int>
            {
                ["bg1"] = -1
            });
        _file = pack.WeaponSelection();
    }
    public MenuPicture Picture => _picture;
    /// <summary>Paint one state of it.</summary>
    public void Paint(WeaponSelectView v)
    {
        _picture.ResetMaps();
        var options = _file.Options[v.PanelStage];
        for (int row = 0; row < options.Count; row++)
        for (int col = 0; col < options[row].Count; col++)
        {
            // The panel index assumes four columns per row; row 1, column 2 gives panel 6.
            int panel = 4 * row + col;
            // Bit 1 of the index is set for lit panels and bit 0 for columns after the first, so a
            // lit first-column panel reads Highs[2].
            int high  = _file.Highs[(v.Lit[panel] ? 2 : 0) | (col == 0 ? 0 : 1)];
            int pic   = _file.Pictures[options[row][col]];
            // Map rows are 32 words wide, so tile i = 5 lands one row down and one column right;
            // pic + i wraps within the low byte.
            for (int i = 0; i < 16; i++ /* 4x4 tiles */)
                _picture.Put(_file.Places[panel] + i / 4 * 32 + i % 4, (high << 8) | ((pic + i) & 255));
        }

        for (int slot = 0; slot < v.Names.Count; slot++)
        {
            int kind = v.Names[slot];
            if (kind < 0)
                continue;
            // Each slot starts 96 words, three map rows, after the previous one.
            int position = 22726 + 96 * slot;
            var small = _file.SmallPictures[kind][v.Confirmed[slot] ? 1 : 0];
            for (int i = 0; i < 6; i++)                 // a karakter
                _picture.Put(position + i / 3 * 32 + i % 3, small.Count == 6 ? small[i] : 0);
            for (int i = 0; i < 16; i++)
                _picture.Put(position + 5 + i, _file.Names[kind][i] | 8192);
        }

        for (int i = 0; i < _file.StageCharacters.Count; i++)
            _picture.Put(_file.StageWord + i, _file.StageCharacters[i] | 8192);
        _picture.Put(_file.StageWord + 6, v.Stage + 2); // stage sign with its offset



        if (v.Preview >= 0)
        {
            var p = _file.Previews[_file.PreviewTypes[v.Preview]];
            for (int i = 0; i < p.Count; i++)
                _picture.Put(_file.PreviewWord + i / 8 * 32 + i % 8, p[i]);
        }

        if (v.Label >= 0)
            foreach (var e in _file.Labels[v.Label]) // (address, value)
                _picture.Put(_file.LabelWord + e[0], e[1]);



        int bandTop = (v.Band >= 0) ? 120 + 32 * v.Band : -1;
        _picture.Compose(v.Sprites, v.Colours, v.Brightness, null,
            new MenuMath(_file.Window, 112,
                y => bandTop >= 0 && y >= bandTop && y < bandTop + 31 ? 7399 : 0));
    }
}
