// Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the soft input panel (SIP) of Windows CE.
// There is no SIP here: the panel's state is kept in the object.
namespace Microsoft.WindowsCE.Forms
{
    using System.Collections.ObjectModel;

    public class InputPanel
    {
        public bool Enabled { get; set; }

        public ReadOnlyCollection<InputMethod> InputMethods { get; } =
            new ReadOnlyCollection<InputMethod>(new[] { new InputMethod("Keyboard") });

        public InputMethod CurrentInputMethod { get; set; }
    }

    public class InputMethod
    {
        private readonly string name;

        internal InputMethod(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
