using System.Web.Script.Serialization;
using TrackIt.Core.BOM.Common;
using TrackIt.Core.Localization;
using TrackIt.Utility.Common;

namespace TrackIt.Application.Web.Base.Models.Grid
{
    /// <summary>
    /// Specifies the different types of views available for web documents.
    /// </summary>
    public enum WebGridViewType
    {
        System,
        Shared,
        Local
    };

    /// <summary>
    /// Converts the JSON held in a grid view's Layout to and from WebGridViewLayout for the web UI.
    /// </summary>
    public static class GridViewBomExtensions
    {
        /// <summary>
        /// Gets the web layout.
        /// </summary>
        /// <param name="gridView">The grid view.</param>
        /// <param name="getStore">if set to <c>true</c> [get store].</param>
        public static WebGridViewLayout GetWebLayout(this GridView gridView, bool getStore)
        {
            var javaScriptSerializer = new JavaScriptSerializer();
            var layout = javaScriptSerializer.Deserialize<WebGridViewLayout>(gridView.Layout);
            
            // The store holds table, fields and filters; dropping it keeps them out of what is
            // sent to the client.
            if (!getStore) layout.Store = null;
            
            return layout;
        }

        /// <summary>
        /// Gets the web layout json.
        /// </summary>
        /// <param name="gridView">The grid view.</param>
        /// <param name="getStore">if set to <c>true</c> [get store].</param>
        public static string GetWebLayoutJson(this GridView gridView, bool getStore)
        {
            WebGridViewLayout layout = gridView.GetWebLayout(getStore);
            var javaScriptSerializer = new JavaScriptSerializer();

            return javaScriptSerializer.Serialize(layout);
        }

        /// <summary>
        /// Updates the web layout.
        /// </summary>
        /// <param name="gridView">The grid view.</param>
        /// <param name="newLayoutJson">The new layout json.</param>
        public static void UpdateWebLayout(this GridView gridView, string newLayoutJson)
        {
            ValueUtility.AssertNotEmptyOrNullString("newLayoutJson", newLayoutJson);

            // Read with the store included so it can be carried into the new layout.
            var existingLayout = gridView.GetWebLayout(true);
            
            var javaScriptSerializer = new JavaScriptSerializer();
            var newLayout = javaScriptSerializer.Deserialize<WebGridViewLayout>(newLayoutJson);

            // copy over the data objects as we transmit with just id & client
            newLayout.Store = existingLayout.Store;

            // Every other part of the saved layout is replaced by what the client sent, with
            // modified taken from the new JSON.
            gridView.Layout = new JavaScriptSerializer().Serialize(newLayout);
        }

        /// <summary>
        /// Gets the name of the localized.
        /// </summary>
        /// <param name="gridView">The grid view.</param>
        public static string GetLocalizedName(this GridView gridView)
        {
            // if the name is not aliased, return the non localized name.
            if (gridView.MetaDataId == -1)
            {
                // A MetaDataId of -1 means no localized label exists, so the stored name is shown
                // as is.
                return gridView.Name;
            }

            // Any other MetaDataId is looked up through the default localizer.
            return Localization.GetDefaultLocalizer().GetLabelLocalized(gridView.MetaDataId);
        }
    }
}
