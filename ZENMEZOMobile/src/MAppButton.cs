/*
 * Declares MAppButton, which adds nothing to its base MAppDefaultButton.
 */
namespace ZENMEZO.Mobile
{
    using System.Windows.Forms;

    public class MAppButton : MAppDefaultButton
    {
    }
}
