namespace PasswordServerPlugin.Properties
{
    /// <summary>
    /// A strongly-typed resource class for looking up the plug-in's images.
    /// </summary>
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new System.Resources.ResourceManager("PasswordServerPlugin.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap help_32
        {
            get
            {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("help_32")));
            }
        }

        internal static System.Drawing.Bitmap icon_32x32
        {
            get
            {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("icon_32x32")));
            }
        }

        internal static System.Drawing.Bitmap reload_32
        {
            get
            {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("reload_32")));
            }
        }

        internal static System.Drawing.Bitmap star_folder
        {
            get
            {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("star_folder")));
            }
        }
    }
}
