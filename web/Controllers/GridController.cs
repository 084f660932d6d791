using TrackIt.Application.Web.Base.Controllers;

namespace TrackIt.Application.Web.Controllers
{
    /// <summary>
    /// The application's grid controller.
    /// </summary>
    public class GridController : GridControllerBase
    {
        /// <summary>
        /// No grid view is activated in this application, so there is no active view name and the
        /// grid key's default view answers.
        /// </summary>
        protected override string GetActiveGridViewName(string gridKey)
        {
            return null;
        }
    }
}
