using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Application.Web.Base.Controllers {
	/// <summary>
	/// Defines error codes during the Lookup operations.
	/// </summary>
	public sealed class LookupWebErrorCode : ErrorCode {

		/// <summary>
		/// Error while loading data for a lookup.
		/// </summary>
		[DefaultErrorMessage("Failed to retrieve data for {0} lookup.")]
		public static readonly LookupWebErrorCode GetData = new LookupWebErrorCode("Web.Lookup.001");

		/// <summary>
		/// Prevents that a default instance of the 
		/// <see cref="LookupWebErrorCode"/> class is created. 
		/// </summary>
		/// <param name="code">
		/// The earlier defined error code.
		/// </param>
		private LookupWebErrorCode(string code) : base(code) {

		}
	}
}
