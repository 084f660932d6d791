/*
 * Reads attachment and grid view rows through the caller's DBSession, builds user search handlers,
 * and exposes the per-area technician listing setting. Every query binds its values as @p0, @p1
 * and so on, in argument order. The grid view queries all select the shared GridViewColumns list
 * and pass their table to ToGridViews, which maps each row to a GridView.
 * AdministrationConfigurationManager loads the add-in configuration file on each read and wraps
 * its Administration/ShowTechnicians subsection in a ShowTechniciansConfiguration. CheckArea then
 * parses one parameter per area.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.Common;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;

namespace TrackIt.Business.Administration
{
    /// <summary>
    /// Each call builds a new service bound to the given credentials; nothing is pooled or shared
    /// between callers.
    /// </summary>
    public static class AdministrationFactory
    {
        public static Administration GetInstance(Credentials credentials)
        {
            return new Administration(credentials);
        }
    }

    public class Administration : BusinessService
    {
        /// <summary>
        /// Every grid view query selects this list so that ToGridViews finds each column it reads;
        /// a query selecting fewer columns would make the DataRow indexer there throw.
        /// </summary>
        private const string GridViewColumns = "Id, Name, GridKey, MetaDataId, Layout, Type, Version, TechnicianId, IsDefault";

        public Administration(Credentials credentials) : base(credentials)
        {
        }

        /// <summary>
        /// A new manager is built on every read, and that manager reads the configuration file each
        /// time its property is used, so no setting is cached here.
        /// </summary>
        public static AdministrationConfigurationManager ConfigurationManager
        {
            get { return new AdministrationConfigurationManager(); }
        }

        /// <summary>
        /// The saved attachments of an entity, each as (name, size, created by, creation date,
        /// modified by, modified date).
        /// </summary>
        public IList FindAttachments(DBSession session, int attachmentType, int entityId)
        {
            // @p0 and @p1 bind attachmentType and entityId in argument order; ORDER BY Name gives
            // a stable listing order.
            var rows = session.Query(
                "SELECT Name, Size, CreatedBy, CreationDate, LastModifiedBy, LastModifiedDate FROM Attachment " +
                "WHERE AttachmentType = @p0 AND EntityId = @p1 ORDER BY Name", attachmentType, entityId);
            // Each element is the row's ItemArray, an object array in the SELECT's column order,
            // so index 0 is Name and 5 is LastModifiedDate; no matching rows give an empty list.
            return rows.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList();
        }

        public GridViewCollection FindGridViews(DBSession session, string gridKey, string type, int? technicianId)
        {
            return ToGridViews(session.Query(
                "SELECT " + GridViewColumns + " FROM GridView WHERE GridKey = @p0 AND Type = @p1 AND (@p2 IS NULL OR TechnicianId = @p2) ORDER BY Id",
                gridKey, type, technicianId));
        }

        /// <summary>
        /// The views of a name that all technicians share, and the technician's own.
        /// </summary>
        public GridViewCollection FindTechnicianGridViews(DBSession session, string name, int technicianId)
        {
            // Shared views are the rows with a NULL TechnicianId; for technicianId 7 this returns
            // rows whose TechnicianId is NULL or 7, in Id order.
            return ToGridViews(session.Query(
                "SELECT " + GridViewColumns + " FROM GridView WHERE Name = @p0 AND (TechnicianId IS NULL OR TechnicianId = @p1) ORDER BY Id",
                name, technicianId));
        }

        /// <summary>
        /// Only gridView.Id is used; an Id with no row deletes nothing.
        /// </summary>
        public void DeleteGridView(DBSession session, GridView gridView)
        {
            session.Execute("DELETE FROM GridView WHERE Id = @p0", gridView.Id);
        }

        /// <summary>
        /// The grid key's system view marked default, else its first.
        /// </summary>
        public GridView GetDefaultGridView(DBSession session, string gridKey)
        {
            // ORDER BY IsDefault DESC puts a row flagged default first, and the lowest Id breaks
            // ties. LIMIT 1 leaves at most one row, and FirstOrDefault gives null when the key has
            // no System view.
            return ToGridViews(session.Query(
                "SELECT " + GridViewColumns + " FROM GridView WHERE GridKey = @p0 AND Type = 'System' ORDER BY IsDefault DESC, Id LIMIT 1",
                gridKey)).FirstOrDefault();
        }

        /// <summary>
        /// Only builds a handler over TIUser's FullName, Email and Department; this method runs no
        /// query itself and leaves the session unused.
        /// </summary>
        public SearchHandler SearchUsers(DBSession session, string searchText)
        {
            return new SearchHandler("TIUser", new[] { "FullName", "Email", "Department" }, searchText);
        }

        public DataSet GetUserSearchResults(DBSession session, SearchHandler searchHandler)
        {
            // Hands the handler to the shared BusinessService helper; the session is unused.
            return GetSearchResults(searchHandler);
        }

        /// <summary>
        /// Maps the rows in order. Id, MetaDataId and Version go through Convert.ToInt32, so any
        /// numeric column type works. Name, GridKey, Layout and Type are cast directly, so those
        /// columns must not hold NULL. Only TechnicianId turns DBNull into null.
        /// </summary>
        private static GridViewCollection ToGridViews(DataTable rows)
        {
            var views = new GridViewCollection();
            views.AddRange(rows.Rows.Cast<DataRow>().Select(r => new GridView
            {
                Id = Convert.ToInt32(r["Id"]),
                Name = (string)r["Name"],
                GridKey = (string)r["GridKey"],
                MetaDataId = Convert.ToInt32(r["MetaDataId"]),
                Layout = (string)r["Layout"],
                Type = (string)r["Type"],
                Version = Convert.ToInt32(r["Version"]),
                TechnicianId = r["TechnicianId"] is DBNull ? (int?)null : Convert.ToInt32(r["TechnicianId"]),
                IsDefault = Convert.ToBoolean(r["IsDefault"])
            }));
            return views;
        }
    }

    /// <summary>
    /// Holds no state; each property read opens a configuration reader and loads the file again.
    /// </summary>
    public class AdministrationConfigurationManager
    {
        public ShowTechniciansConfiguration ShowTechniciansConfiguration
        {
            get
            {
                // The reader is disposed once the section is built; the section keeps its own
                // loaded XML element, so it stays usable afterwards.
                using (var reader = ConfigurationFactory.GetInstance())
                {
                    // A missing Administration or ShowTechnicians section reads as an empty one
                    // with no parameters, so every area then falls back to Enabled in CheckArea.
                    return new ShowTechniciansConfiguration(reader
                        .GetRootSection(ConfigurationLocatorFactory.GetAddInConfigurationLocator("TrackIt.Application.TechnicianClient.AddIn"))
                        .GetSubsection("Administration").GetSubsection("ShowTechnicians"));
                }
            }
        }
    }

    /// <summary>
    /// Which technicians each area lists: the enabled ones only, or the disabled ones too
    /// (the ShowTechnicians section: one parameter per area, value Enabled or Disabled).
    /// </summary>
    public class ShowTechniciansConfiguration
    {
        private readonly ConfigurationSection _section;

        /// <summary>
        /// The member names are the parameter names, looked up through area.ToString(), so renaming
        /// a member changes which parameter is read.
        /// </summary>
        public enum TechniciansArea
        {
            WorkOrder,
            Assignment,
            Purchasing,
            ChangeManagement
        }

        /// <summary>
        /// Parsed case-insensitively from the area parameter's value.
        /// </summary>
        public enum TechniciansAreaCoverage
        {
            Enabled,
            Disabled
        }

        internal ShowTechniciansConfiguration(ConfigurationSection section)
        {
            _section = section;
        }

        /// <summary>
        /// True when the area's setting is the given coverage; an area without a setting covers
        /// the enabled technicians.
        /// </summary>
        public bool CheckArea(TechniciansArea area, TechniciansAreaCoverage coverage)
        {
            TechniciansAreaCoverage configured;
            // TryParse with ignoreCase accepts "disabled" or "DISABLED"; a numeric string parses
            // as the underlying value, so "1" gives Disabled. A missing parameter (null) or any
            // other text fails, and the area falls back to Enabled.
            if (!Enum.TryParse(_section.GetStringParameterValue(area.ToString()), true, out configured))
            {
                configured = TechniciansAreaCoverage.Enabled;
            }
            // For example, with Purchasing set to Disabled, CheckArea(Purchasing, Disabled) is
            // true and CheckArea(Purchasing, Enabled) is false; with no setting the results are
            // reversed.
            return configured == coverage;
        }
    }
}
