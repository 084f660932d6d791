#region Using Directives

using System.Xml.Serialization;

#endregion

namespace TrackIt.Application.Web.Base.Configuration
{
    /// <summary>
    /// This class represents the CustomLink component that has been added to the left side of the screen.
    /// </summary>	
    public class CustomLink
    {
        ///<summary>
        ///    Gets or sets the URL for the Left Links menu.
        ///</summary>
        public string Url { get; set; }

        ///<summary>
        ///    Gets or sets the Text for the Left Links menu.
        ///</summary>
        public string Text { get; set; }

        /// <summary>
        /// Constructs a CustomLink
        /// </summary>
        public CustomLink()
        {
        }

        /// <summary>
        /// Constructs a CustomLink with given inital values
        /// </summary>
        /// <param name="url"></param>
        /// <param name="text"></param>
        public CustomLink(string url, string text) : this()
        {
            // Both values are stored as given; a null or empty url or text is accepted without
            // checks.
            Url = url;
            Text = text;
        }
    }
}
