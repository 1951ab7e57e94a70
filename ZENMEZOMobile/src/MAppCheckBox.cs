namespace ZENMEZO.Mobile
{
    using System.Windows.Forms;

    /// <summary>
    /// Check box of a step (control types 900-999) with the values stored for its two states.
    /// </summary>
    public class MAppCheckBox : CheckBox
    {
        public string CheckedValue = "";
        public string UnCheckedValue = "";
    }
}
