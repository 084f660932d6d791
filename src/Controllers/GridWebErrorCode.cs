using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Application.Web.Base.Controllers {
	/// <summary>
	/// Defines error codes during the Grid operations.
	/// </summary>
	public sealed class GridWebErrorCode : ErrorCode {

		/// <summary>
		/// Error while getting current state.
		/// </summary>
		[DefaultErrorMessage("Failed to retrieve state of grid view {0}.")]
		public static readonly GridWebErrorCode GetState = new GridWebErrorCode("Web.Grid.001");

		/// <summary>
		/// Error while setting state.
		/// </summary>
		[DefaultErrorMessage("Failed to save state of grid view {0}.")]
		public static readonly GridWebErrorCode SetState = new GridWebErrorCode("Web.Grid.002");

		/// <summary>
		/// Error while getting the lists of views.
		/// </summary>
		[DefaultErrorMessage("Failed to retrieve the list of available grid views ({0}).")]
		public static readonly GridWebErrorCode GetViews = new GridWebErrorCode("Web.Grid.003");

		/// <summary>
		/// Error while getting the data for a grid view.
		/// </summary>
		[DefaultErrorMessage("Failed to retrieve the data for grid view {0}.")]
		public static readonly GridWebErrorCode GetData = new GridWebErrorCode("Web.Grid.004");

		/// <summary>
		/// Error while clearing the state.
		/// </summary>
		[DefaultErrorMessage("Failed to abandon changes for grid view {0}.")]
		public static readonly GridWebErrorCode ClearState = new GridWebErrorCode("Web.Grid.005");

        /// <summary>
        /// Error while searching in grid due to timeout error
        /// </summary>
        [DefaultErrorMessage("The search has timed out. Please try again.")]
        public static readonly GridWebErrorCode SearchTimeOut = new GridWebErrorCode("Web.Grid.006");

        /// <summary>
        /// Error while searching in grid due to a error
        /// </summary>
        [DefaultErrorMessage("{0}")]
        public static readonly GridWebErrorCode SearchError = new GridWebErrorCode("Web.Grid.007");

		/// <summary>
		/// Error while getting total record count.
		/// </summary>
		[DefaultErrorMessage("Failed to retrieve the total record count for grid view {0}.")]
		public static readonly GridWebErrorCode GetTotalRecordCount = new GridWebErrorCode("Web.Grid.008");

		/// <summary>
		/// Prevents that a default instance of the 
		/// <see cref="GridWebErrorCode"/> class is created. 
		/// </summary>
		/// <param name="code">
		/// The earlier defined error code.
		/// </param>
		private GridWebErrorCode(string code) : base(code) {

		}
	}
}
