/*
 * Exposes the assembly's text resources through a ResourceManager and looks each string up in the
 * current UI culture on every access.
 */
using System.Globalization;
using System.Resources;

namespace TrackIt.Application.Web.Base.Resources
{
    /// <summary>
    /// The library's text resources (Resources.resx).
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// This base name must match the namespace and file name of the embedded resource.
        /// </summary>
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("TrackIt.Application.Web.Base.Resources.Resources", typeof(Resources).Assembly);

        public static string Copyright
        {
            get { return ResourceManager.GetString("Copyright", CultureInfo.CurrentUICulture); }
        }
    }
}
