namespace ZENMEZO.Mobile
{
    using System.Windows.Forms;

    /// <summary>
    /// Radio button of a step (control types 800-899) with the value stored when it is checked.
    /// </summary>
    public class MAppRadioButton : RadioButton
    {
        public string CheckedValue = "";
    }
}
