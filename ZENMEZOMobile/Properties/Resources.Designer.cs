namespace ZENMEZO.Mobile.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The core's resources (Resources.resx), looked up by name through ResourceManager.
    /// </summary>
    public class Resources
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("ZENMEZO.Mobile.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static CultureInfo Culture;

        public static byte[] info
        {
            get { return (byte[])ResourceManager.GetObject("info", Culture); }
        }

        public static byte[] mphone24
        {
            get { return (byte[])ResourceManager.GetObject("mphone24", Culture); }
        }
    }
}
