using System.Collections.Generic;
using System.Linq;
using Synolor.Assets.Pack;
using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>The title screen, composed from its own screen file by the same composer
/// that draws the menus: the logo, the moving space background, the menu texts once the
/// fly-in ends, the credit digit, the gold pieces and the animated palette.</summary>
public sealed class TitlePicture
{
    // The font's digit 0 with the texts' base, and the map word of the digit after CREDIT.
    private const int Digit = 0x2060;
    private const int CreditWord = 0x5B5D;
    private const int TextBase = 0x2000;

    private readonly MenuPicture _picture;
    private readonly TextsFile? _texts;

    public TitlePicture(Pack pack)
    {
        _picture = new MenuPicture(pack, "title", new Dictionary<string, int> { ["bg1"] = -1 });
        _texts = pack.Texts();
    }

    public MenuPicture Picture => _picture;

    /// <summary>Composes one state of the title. The stored screen holds the texts as the
    /// fly-in ends; until then BG3 stays empty, unless showStart asks for the menu.</summary>
    public void Paint(TitleView view, bool showStart)
    {
        _picture.ResetMaps();
        if (view.MenuShown || showStart)
        {
            // The menu record for the cursor's line redraws START / SET UP with its cursor.
            var menu = _texts?.Tables.FirstOrDefault(t => t.Name == "titleMenu");
            if (menu is not null && view.Cursor < menu.Records.Count)
                foreach (var run in _texts!.Records[menu.Records[view.Cursor]])
                    for (int i = 0; i < run.Entries.Count; i++)
                        _picture.Put(run.Word + i, run.Entries[i] >= 65536 ? run.Entries[i] & 65535 : run.Entries[i] | TextBase);
            _picture.Put(CreditWord, Digit + view.Credit);
        }
        else if (_picture.Maps.TryGetValue("bg3", out var bg3))
            System.Array.Clear(bg3);
        _picture.SetVScroll("bg2", view.Bg2Scroll);
        _picture.Compose(view.Sprites, null, view.Brightness, [.. view.Palette.Select(c => (int)c)]);
    }
}
