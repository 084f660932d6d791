/*
 * Defines reporting error codes as static instances of a sealed class whose constructor is
 * private, so only the fields declared here exist, each pairing a code string with a default
 * message.
 */
using TrackIt.Framework.ErrorHandling;

namespace TrackIt.Application.Web.Base.Controllers
{
    public sealed class ReportingWebErrorCode : ErrorCode
    {
        #region Constructors

        private ReportingWebErrorCode(string code)
            : base(code)
        {
        }

        #endregion

        #region Public Fields

        [DefaultErrorMessage("Failed to open report.")]
        public static readonly ReportingWebErrorCode OpenReport = new ReportingWebErrorCode("Web.Reporting.001");

        [DefaultErrorMessage("Failed to delete a temporary report file.")]
        public static readonly ReportingWebErrorCode CloseReport = new ReportingWebErrorCode("Web.Reporting.002");
        #endregion
    }
}
