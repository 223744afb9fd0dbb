using System.Windows.Forms;

namespace BeltaRel
{
    /// <summary>
    /// Picks one of several items; a drop-down list, so no free text can be typed.
    /// </summary>
    internal sealed class ChoiceButton : ComboBox
    {
        public ChoiceButton() { DropDownStyle = ComboBoxStyle.DropDownList; }
    }
}
