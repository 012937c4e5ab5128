using System.Resources;

namespace DNN3DSelect.Properties
{
    /// <summary>
    /// Reads Resources.resx: the 3D view's button images and the Euphemia font's image and glyphs.
    /// </summary>
    internal class Resources
    {
        internal static ResourceManager ResourceManager { get; } = new ResourceManager("DNN3DSelect.Properties.Resources", typeof(Resources).Assembly);
    }
}
