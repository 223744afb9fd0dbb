// Stand-in for BeltaRel.PromoPanel, the promotion (ad) panel in the title rows of the viewer and the
// batch window. The ad service behind it is not rebuilt: this is a plain right-docked panel that
// only says it is the stand-in.
using System.Drawing;
using System.Windows.Forms;

namespace BeltaRel
{
    internal sealed class PromoPanel : Panel
    {
        public PromoPanel()
        {
            Dock = DockStyle.Right;
            Controls.Add(new Label { Text = "광고 영역 (대체 패널)", Dock = DockStyle.Top, Height = 24, ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
