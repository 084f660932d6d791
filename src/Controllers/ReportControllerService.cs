using System;
using System.IO;
using System.Globalization;
using System.Linq;

using System.Web;

using CrystalDecisions.Shared;
using TrackIt.Business.Reporting;
using TrackIt.Core.BOM;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Core.FileStorage;

namespace TrackIt.Application.Web.Base.Controllers
{
    public class ReportControllerService : TrackItControllerService
    {
        /// <summary>
        /// Localized resource key for the fallback text shown when the browser cannot display the
        /// embedded PDF.
        /// </summary>
        private const int OpenPdfReportResKey = 9142;

        #region Constructors

        public ReportControllerService(TrackItController controller)
            : base(controller)
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Creates a report
        /// </summary>
        /// <param name="reportKey">The resource key of the requested report.</param>
        /// <param name="entityIds">Id of the entities to report on.</param>
        /// <param name="keyColumnName">Name of the column associated the provided entity IDs</param>
        /// <param name="formatType">The format of requested report.</param>
        public Stream CreateReport(string reportKey, string keyColumnName, ExportFormatType formatType, IdCollection entityIds)
        {
            // The reporting instance is disposed when this block ends, so the returned stream must
            // not depend on it staying open.
            using (var reporting = ReportingFactory.GetInstance(ClientCredentials))
            {
                // Get the registry object that contains reports to be filled by the services.
                ReportsRegistry registry = reporting.CreateReportsRegistry();

                // specify the dynamic filter that used to specify the requested 
                var filters = new ReportFilterFieldList();
                // Adds one equality filter per id, joined with OR, so the report covers every
                // listed entity. With an empty collection no filter is added.
                filters.AddRange(entityIds.Select(id => new ReportFilterField(keyColumnName, typeof(Int32),
                    ReportFilterField.FilterOperator.EQ, id.ToString(CultureInfo.InvariantCulture),
                    ReportFilterField.FilterOperator.OR)));
                    
                // Create the report.
                return reporting.CreateReport(registry, reportKey, filters, true);
            }
        }

        /// <summary>
        /// Creates a report
        /// </summary>
        /// <param name="reportKey">The resource key of the requested report.</param>
        /// <param name="entityId">Id of the entity to report on.</param>
        /// <param name="keyColumnName">Name of the column associated the provided entity IDs</param>
        /// <param name="formatType">The format of requested report.</param>
        public Stream CreateReport(string reportKey, string keyColumnName, ExportFormatType formatType, int entityId)
        {
            return CreateReport(reportKey, keyColumnName, formatType, new IdCollection(new[] { entityId }));
        }

        /// <summary>
        /// Renders the PDF, stores it as a per-user temporary file under a new guid and returns
        /// HTML that embeds it. The page must call CloseReport with the data-guid to remove the
        /// file.
        /// </summary>
        public string CreateEmbeddedPdfReport(string reportKey, string keyColumnName, IdCollection ids)
        {
            var guid = Guid.NewGuid();
            byte[] buffer;

            using (var stream = CreateReport(reportKey, keyColumnName, ExportFormatType.PortableDocFormat, ids))
            using (var memoryStream = new MemoryStream())
            {
                // The whole report is copied into memory first, so the report stream is closed
                // before the file is written.
                stream.CopyTo(memoryStream);
                buffer = memoryStream.ToArray();
            }

            using (var storage = FileStorageFactory.GetInstance(null))
            {
                storage.Create(new FileContent(buffer), "UserRepository", GetReportFilename(guid));
            }

            // The guid is placed both in the OpenReport URL and in data-guid, so the page can find
            // the same file again to close it.
            return String.Format("<object type='application/pdf' data='{0}?guid={1}#toolbar=1&navpanes=0' data-guid='{1}' width='100%' height='100%'><p>{2}</p></object>",
                VirtualPathUtility.ToAbsolute("~/Report/OpenReport"), guid, Controller.Localizer[OpenPdfReportResKey]);
        }

        public string CreateEmbeddedPdfReport(string reportKey, string keyColumnName, int id)
        {
            return CreateEmbeddedPdfReport(reportKey, keyColumnName, new IdCollection() { id });
        }

        /// <summary>
        /// Builds a name like "{guid}-{sessionId}-{principalHash}.pdf". OpenReport and CloseReport
        /// find the file only in a session with the same id and principal.
        /// </summary>
        internal string GetReportFilename(Guid guid)
        {
            return String.Format("{0}-{1}-{2}.pdf", guid, ClientSession.Identifier.Id, ClientSession.PrincipalName.GetHashCode());
        }
        #endregion
    }
}
