using System.Collections.Generic;
using System.Linq;
using Synolor.Assets.Pack;
using Synolor.Core.Flow;

namespace Synolor.Game;

/// <summary>The publisher logo, composed from its own screen file by the same composer
/// that draws the menus.</summary>
public sealed class LogoPicture
{
    private readonly MenuPicture _picture;
    private readonly LogoFile _logo;

    public LogoPicture(Synolor.Assets.Pack.Pack pack)
    {
        _picture = new MenuPicture(pack, "logo", new Dictionary<string, int>());
        // bg1 is drawn in 16-pixel cells and wraps each 1024 pixels; bg2 wraps each 512.
        _picture.SetLarge("bg1", 1024);
        _picture.SetWrap("bg2", 512);
        _logo = pack.Logo();
    }

    public MenuPicture Picture => _picture;

    /// <summary>Composes the logo screen as the view gives it: the frame's word put in
    /// the map, the layers moved by the given scrolls, and the view's palette and
    /// brightness applied.</summary>
    public void Paint(LogoView v)
    {
        // Reset first so that a word put for an earlier frame does not linger.
        _picture.ResetMaps();
        // A negative frame puts no word and leaves the map as stored.
        if (v.Frame >= 0)
        {
            _picture.Put(_logo.FrameWord, _logo.Frames[v.Frame][0]);
        }

        _picture.SetHScroll("bg1", v.Scroll.Item1);
        // PaintLayer adds one to every vertical scroll, so one is taken off here to show bg1 at
        // exactly the view's scroll.
        _picture.SetVScroll("bg1", v.Scroll.Item2 - 1);
        _picture.SetHScroll("bg2", v.Scroll.Item3);
        _picture.SetVScroll("bg2", 0);
        _picture.Compose([], null, v.Brightness, [.. v.Palette.Select(c => (int)c)]);
    }
}
