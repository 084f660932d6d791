/*
 * Serves and removes temporary PDF reports held in file storage under the "UserRepository" area,
 * keyed by a GUID. Both actions turn the GUID into a file name through
 * ReportControllerService.GetReportFilename, so the name matches the one used when the report was
 * stored.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web.Mvc;

using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Application.Web.Framework.Common;

using TrackIt.Framework.ErrorHandling;
using TrackIt.Core.FileStorage;

namespace TrackIt.Application.Web.Base.Controllers
{
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "System.Web.Mvc.FileContentResult", Justification="The word 'File is intentionally used for the method name that Mvc does not support.")]
    public class ReportController : TrackItController
    {
        #region Protected Overriden Methods

        protected override TrackItControllerService CreateService()
        {
            return new ReportControllerService(this);
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Casts the base service, relying on CreateService having returned a
        /// ReportControllerService.
        /// </summary>
        private ReportControllerService Service
        {
            get { return (ReportControllerService)base.Service; }
        }        

        #endregion

        #region Actions

        /// <summary>
        /// Reads the whole file into memory and returns its bytes as application/pdf; the storage
        /// instance is disposed once the result has been built.
        /// </summary>
        public FileContentResult OpenReport(Guid guid)
        {
            using (FileStorage storage = FileStorageFactory.GetInstance(null))
            {
                var filename = Service.GetReportFilename(guid);
                var file = storage.Get("UserRepository", filename);
                return File(file.RawBytes, "application/pdf");
            }
        }

        /// <summary>
        /// Any failure while deleting is rethrown as a JsonActionException carrying the CloseReport
        /// code and the GUID; otherwise a JSON success result is returned.
        /// </summary>
        public JsonResult CloseReport(Guid guid)
        {
            try
            {
                using (FileStorage storage = FileStorageFactory.GetInstance(null))
                {
                    var filename = Service.GetReportFilename(guid);
                    storage.Delete("UserRepository", filename);
                }
            }
            catch (Exception e)
            {
                throw new JsonActionException(e, ReportingWebErrorCode.CloseReport, guid);
            }

            return JsonSuccessResult();
        }

        #endregion
    }
}
