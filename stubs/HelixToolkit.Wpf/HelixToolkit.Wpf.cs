// Stand-in for HelixToolkit.Wpf, which can't be had here (NuGet here doesn't serve it).
// It holds only the members that GeoPreview calls, written from those callers.
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// A Viewport3D with a fixed camera looking down at the origin, where the page centres the
    /// shown region. Z is up, as the terrain heights are.
    /// </summary>
    public class HelixViewport3D : Viewport3D
    {
        public HelixViewport3D()
        {
            Camera = new PerspectiveCamera(new Point3D(0, -400, 400), new Vector3D(0, 400, -400), new Vector3D(0, 0, 1), 60);
        }
    }

    /// <summary>
    /// A white directional light shining down on the scene.
    /// </summary>
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            Content = new DirectionalLight(Colors.White, new Vector3D(-1, 1, -2));
        }
    }

    public static class MaterialHelper
    {
        /// <summary>
        /// A diffuse material of the given colour.
        /// </summary>
        public static Material CreateMaterial(Color color)
        {
            return new DiffuseMaterial(new SolidColorBrush(color));
        }
    }
}
