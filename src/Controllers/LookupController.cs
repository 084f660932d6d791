/*
 * Serves the JSON lists behind the application's lookup fields: each action returns a LookupData
 * holding a list of value/text items and a total count, or throws a JsonActionException that names
 * the list that failed. Most actions go through the cache-backed GetLookupData overload. It turns
 * the request's "start" and "limit" into a page number and builds filter parameters from "query"
 * and any extra parameters. It then asks the cache for one page of entities and reads the named
 * properties by reflection. The user, purchase order and asset lists use the table-based overload,
 * which builds a filter string and pages through DataHelper.GetRecordsPage. Work order subtype and
 * category lists first resolve their parent type names through FindWorkOrderType.
 */
#region Using Directives

using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Collections.Generic;

using TrackIt.Utility.Common;
using TrackIt.Utility.Filter;

using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Inventory;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;

using TrackIt.Framework.ErrorHandling;

using TrackIt.Business.Cache;
using TrackIt.Business.Inventory;
using TrackIt.Business.Administration;

using TrackIt.Application.Web.Base.Models;
using TrackIt.Application.Web.Base.Models.Lookup;

using TrackIt.Application.Web.Framework.Common;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Application.Web.Framework.Mvc.Attribute;

#endregion

namespace TrackIt.Application.Web.Base.Controllers
{
    /// <summary>
    /// Every public action returns JsonSuccessResult on success and wraps any exception in
    /// JsonActionException with LookupWebErrorCode.GetData and a readable list name.
    /// </summary>
    public class LookupController : TrackItController
    {
        #region Constant Field Declarations

        /// <summary>
        /// Each ValueField/TextField pair names the entity property read as the item's value and
        /// the one shown as its text. The cached path resolves them by reflection on the entity
        /// type, so each name must match a public property exactly.
        /// </summary>
        private const string WorkOrderStatusValueField = "Id";
        private const string WorkOrderStatusTextField = "LocalizedName";

        private const string PriorityValueField = "Name";
        private const string PriorityTextField = "Name";

        private const string LocationValueField = "Name";
        private const string LocationTextField = "Name";

        private const string DepartmentValueField = "Name";
        private const string DepartmentTextField = "Name";

        private const string DepartmentNumberValueField = "Number";
        private const string DepartmentNumberTextField = "Number";

        private const string TechnicianValueField = "Name";
        private const string TechnicianTextField = "Name";

        private const string TypeValueField = "Name";
        private const string TypeTextField = "Name";

        /// <summary>
        /// Both constants name the same "Value" property, so each user lookup item carries the same
        /// string as its value and its text.
        /// </summary>
        private const string UserLookupTextField = "Value";
        private const string UserLookupValueField = "Value";

        private const string WorkOrderNoteCategoryValueField = "Id";
        private const string WorkOrderNoteCategoryTextField = "LocalizedDescription";

        /// <summary>
        /// For the table-based lookups, the first constant names the table or view and the other
        /// two name the columns. Only those two columns are requested, and the text column is also
        /// the one passed with "ASC" to GetRecordsPage.
        /// </summary>
        private const string UserTableName = "vTIUser$Lookup";
        private const string UserValueField = "UserId";
        private const string UserTextField = "FullName";

        private const string AssetTableName = "vAsset$Lookup";
        /// <summary>
        /// WS_NUM is also written literally into GetAssetList's filter string, so the two must stay
        /// in step.
        /// </summary>
        private const string AssetValueField = "WS_NUM";
        private const string AssetTextField = "DisplayName";

        private const string NetworkValueField = "Name";
        private const string NetworkTextField = "Name";

        private const string AssetTypeValueField = "Id";
        private const string AssetTypeTextField = "LocalizedName";

        private const string VendorValueField = "Name";
        private const string VendorTextField = "Name";

        /// <summary>
        /// Compared with each asset type's SystemAssetTypeId to set the IsComputer flag in
        /// GetAssetTypeList.
        /// </summary>
        private const int ComputerSystemAssetTypeId = 2;

        private const string PurchaseOrderTableName = "PURCHASE";
        private const string PurchaseOrderValueField = "PONUM";
        private const string PurchaseOrderTextField = "PONUM";

        private const string ChangeManagementPolicyValueField = "Id";
        private const string ChangeManagementPolicyTextField = "Name";

        #endregion

        #region LookupController Action Method Declarations

        /// <summary>
        /// This list never includes a blank item, because it passes false and takes no
        /// includeBlankItem parameter. The Connect block stays open around the cache call and is
        /// disposed after the result is built.
        /// </summary>
        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetWorkOrderStatusList()
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, WorkOrderStatusValueField, WorkOrderStatusTextField,
                        CachedEntityType.WorkOrderStatusInfoEntityType, false);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                // The original exception travels inside the JsonActionException together with the
                // list name, so the caller sees which lookup failed.
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Work Order Status");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetPriorityList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, PriorityValueField, PriorityTextField,
                        CachedEntityType.PriorityInfoEntityType, includeBlankItem);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Priority");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetLocationList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, LocationValueField, LocationTextField,
                        CachedEntityType.LocationInfoEntityType, includeBlankItem);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Location");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetDepartmentList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, DepartmentValueField, DepartmentTextField,
                        CachedEntityType.DepartmentInfoEntityType, includeBlankItem);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Department");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetDepartmentNumberList(bool includeBlankItem = true)
        {
            try
            {
                // Calls GetLookupData with the session as it stands, without opening a Connect
                // block as the sibling actions do.
                LookupData lookupData = GetLookupData(this.DatabaseSession, DepartmentNumberValueField, DepartmentNumberTextField,
                    CachedEntityType.DepartmentNumberInfoEntityType, includeBlankItem);

                return base.JsonSuccessResult(lookupData);
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Department Number");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetUserLookupList(int lookupNumber, bool includeBlankItem = true)
        {
            try
            {
                // Lookup numbers 1 to 8 select the matching user lookup entity type. Any other
                // number leaves cachedEntityType null, and that null is passed on to GetLookupData
                // unchanged.
                TrackIt.Business.Cache.CachedEntityType cachedEntityType = null;
                switch (lookupNumber)
                {
                    case 1:
                        cachedEntityType = CachedEntityType.UserLookup1InfoEntityType;
                        break;
                    case 2:
                        cachedEntityType = CachedEntityType.UserLookup2InfoEntityType;
                        break;
                    case 3:
                        cachedEntityType = CachedEntityType.UserLookup3InfoEntityType;
                        break;
                    case 4:
                        cachedEntityType = CachedEntityType.UserLookup4InfoEntityType;
                        break;
                    case 5:
                        cachedEntityType = CachedEntityType.UserLookup5InfoEntityType;
                        break;
                    case 6:
                        cachedEntityType = CachedEntityType.UserLookup6InfoEntityType;
                        break;
                    case 7:
                        cachedEntityType = CachedEntityType.UserLookup7InfoEntityType;
                        break;
                    case 8:
                        cachedEntityType = CachedEntityType.UserLookup8InfoEntityType;
                        break;
                }

                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, UserLookupValueField, UserLookupTextField,
                        cachedEntityType, includeBlankItem);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                // The label includes the number, for example "User Lookup 3".
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "User Lookup " + lookupNumber.ToString());
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetTechnicianList(string area, bool includeBlankItem = true)
        {
            try
            {
                // The default list is TechnicianInfoEntityType. Only a recognised area whose check
                // succeeds widens it.
                CachedEntityType entityType = CachedEntityType.TechnicianInfoEntityType;
                ShowTechniciansConfiguration.TechniciansArea technicianArea;
                // The area is parsed case-insensitively. A null, empty or unmatched area skips the
                // check and keeps the default list.
                if (!String.IsNullOrEmpty(area) && Enum.TryParse(area, true, out technicianArea))
                {
                    // When CheckArea reports true for the Disabled coverage of this area, the
                    // action switches to AllTechnicianInfoEntityType.
                    bool hasAccess = TrackIt.Business.Administration.Administration.ConfigurationManager.ShowTechniciansConfiguration.CheckArea(
                                                technicianArea, ShowTechniciansConfiguration.TechniciansAreaCoverage.Disabled);

                    if (hasAccess)
                        entityType = CachedEntityType.AllTechnicianInfoEntityType;
                }
                
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, TechnicianValueField, TechnicianTextField, entityType, includeBlankItem);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Technician");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetWorkOrderTypeList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    // The IsNull("Parent") parameter limits the list to top-level types. Subtypes
                    // and categories are served by the two actions below.
                    LookupData lookupData = GetLookupData(this.DatabaseSession, TypeValueField, TypeTextField,
                        CachedEntityType.WorkOrderTypeEntityType, includeBlankItem, Parameter.IsNull("Parent"));

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Work Order Type");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetWorkOrderSubTypeList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    // A missing or unknown typeName yields an empty LookupData with no blank item,
                    // even when includeBlankItem is true.
                    string typeName = base.Request["typeName"];

                    LookupData lookupData = new LookupData();
                    if (!String.IsNullOrEmpty(typeName))
                    {
                        WorkOrderType workOrderType = LookupController.FindWorkOrderType(this.DatabaseSession, typeName, null);
                        if (workOrderType != null)
                        {
                            // The subtypes are the work order types whose Parent is the resolved
                            // top-level type.
                            lookupData = GetLookupData(this.DatabaseSession, TypeValueField, TypeTextField,
                                CachedEntityType.WorkOrderTypeEntityType, includeBlankItem, Parameter.Equal("Parent", workOrderType));
                        }
                    }

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Work Order Subtype");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetWorkOrderCategoryList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    string typeName = base.Request["typeName"];
                    string subTypeName = base.Request["subTypeName"];

                    LookupData lookupData = new LookupData();
                    // Both names are required. FindWorkOrderType resolves the subtype under the
                    // named type, and the categories returned are the children of that subtype.
                    if (!String.IsNullOrEmpty(typeName) && !String.IsNullOrEmpty(subTypeName))
                    {
                        WorkOrderType workOrderType = LookupController.FindWorkOrderType(this.DatabaseSession, typeName, subTypeName);
                        if (workOrderType != null)
                        {
                            lookupData = GetLookupData(this.DatabaseSession, TypeValueField, TypeTextField,
                                CachedEntityType.WorkOrderTypeEntityType, includeBlankItem, Parameter.Equal("Parent", workOrderType));
                        }
                    }

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Work Order Category");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetWorkOrderNoteActivityCodeList(bool includeBlankItem = true)
        {
            try
            {
                // When "workOrderNoteType" is absent, the UndefinedEnumValue default leaves the
                // result as an empty LookupData.
                int workOrderNoteType = TrackItBaseController.GetRequestParam(Request, "workOrderNoteType", UndefinedEnumValue);

                LookupData lookupData = new LookupData();
                if (workOrderNoteType != UndefinedEnumValue)
                {
                    // Enum.ToObject accepts any integer, including numbers with no named member,
                    // so every value other than Technician and IssueDescription falls to the
                    // Resolution category list.
                    WorkOrderNoteType itemWorkOrderNoteType = (WorkOrderNoteType)Enum.ToObject(typeof(WorkOrderNoteType), workOrderNoteType);

                    CachedEntityType cachedEntityType;
                    switch (itemWorkOrderNoteType)
                    {
                        case WorkOrderNoteType.Technician:
                            cachedEntityType = CachedEntityType.TechnicianWorkOrderNoteCategoryEntityType;
                            break;
                        case WorkOrderNoteType.IssueDescription:
                            cachedEntityType = CachedEntityType.IssueDescriptionWorkOrderNoteCategoryEntityType;
                            break;
                        default:
                            cachedEntityType = CachedEntityType.ResolutionWorkOrderNoteCategoryEntityType;
                            break;
                    }
                    lookupData = GetLookupData(this.DatabaseSession, WorkOrderNoteCategoryValueField, WorkOrderNoteCategoryTextField,
                        cachedEntityType, includeBlankItem);
                }

                return base.JsonSuccessResult(lookupData);
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Work Order Note Activity Code");
            }
        }

        [ValidateInput(false)]
        public JsonResult GetUserList(bool includeBlankItem = true)
        {
            try
            {
                // Goes through the table-based overload with no base filter, so without "query" or
                // "value" it returns every row of the user view, paged by "start" and "limit".
                LookupData lookupData = GetLookupData(UserTableName, UserValueField, UserTextField, null, includeBlankItem);

                return base.JsonSuccessResult(lookupData);
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "User");
            }
        }

        [ValidateInput(false)]
        public JsonResult GetPurchaseOrderList(bool includeBlankItem = true)
        {
            try
            {
                LookupData lookupData = GetLookupData(PurchaseOrderTableName, PurchaseOrderValueField, PurchaseOrderTextField, null, includeBlankItem);

                return base.JsonSuccessResult(lookupData);
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Purchase Order");
            }
        }

        [ValidateInput(false)]
        public JsonResult GetAssetList(bool includeBlankItem = true)
        {
            try
            {
                // Both parameters default to 0. A userId of 0 means no owner restriction.
                int userId = TrackItBaseController.GetRequestParam(Request, "userId", 0);
                int assetId = TrackItBaseController.GetRequestParam(Request, "assetId", 0);

                // The condition keeps rows whose WorkStationStateId is not 1, plus the row for
                // assetId whatever its state. For example, assetId 42 and userId 7 give
                // "((WorkStationStateId <> 1 or WS_NUM = 42) and tiuserid = 7)".
                string assetCondition = String.Format("(WorkStationStateId <> 1 or WS_NUM = {0})", assetId);
                string filter = assetCondition;
                if (userId != 0)
                {
                    filter = String.Format("({0} and tiuserid = {1})", assetCondition, userId);
                }

                LookupData lookupData = GetLookupData(AssetTableName, AssetValueField, AssetTextField, filter, includeBlankItem);

                // When the user filter matches nothing, the list is fetched again without the
                // owner restriction. TotalCount excludes the blank item, so this also fires when a
                // "query" narrows the user's assets to none.
                if (lookupData.TotalCount == 0 && userId != 0)
                {
                    lookupData = GetLookupData(AssetTableName, AssetValueField, AssetTextField, assetCondition, includeBlankItem);
                }

                return base.JsonSuccessResult(lookupData);
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Asset");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetNetworkList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, NetworkValueField, NetworkTextField,
                        CachedEntityType.NetworkInfoEntityType, includeBlankItem);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Network");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetAssetTypeList()
        {
            try
            {
                AssetTypeInfoCollection assetTypeInfoCollection;
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    using (Inventory inventory = InventoryFactory.GetInstance(this.DatabaseSession.Credentials))
                    {
                        // The Inventory instance is disposed before the projection below, so the
                        // collection must already be fully loaded at this point.
                        assetTypeInfoCollection = inventory.GetAllHierarchicalAssetTypeInfos(this.DatabaseSession);
                    }
                }

                // This list ignores "start", "limit" and "query", has no blank item, and reports
                // the full collection count as TotalCount.
                var assetTypes = assetTypeInfoCollection.Select(at => new { at.Id, at.LocalizedName, IsComputer = (at.SystemAssetTypeId == ComputerSystemAssetTypeId) });

                return base.JsonSuccessResult(new { Items = assetTypes, TotalCount = assetTypeInfoCollection.Count });
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Asset Type");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetVendorList(bool includeBlankItem = true)
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    LookupData lookupData = GetLookupData(this.DatabaseSession, VendorValueField, VendorTextField,
                        CachedEntityType.VendorInfoEntityType, includeBlankItem);

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Vendor");
            }
        }

        [ValidateInput(false)]
        [RequiresDBSession]
        public JsonResult GetChangeManagementPolicyList()
        {
            try
            {
                using (DBSession databaseSession = this.DatabaseSession.Connect())
                {
                    // Only policies with IsEnabled equal to true are listed, and no blank item is
                    // added.
                    LookupData lookupData = GetLookupData(this.DatabaseSession, ChangeManagementPolicyValueField, ChangeManagementPolicyTextField,
                        CachedEntityType.ChangeManagementPolicyEntityType, false, new[]{Parameter.Equal("IsEnabled",true)});

                    return base.JsonSuccessResult(lookupData);
                }
            }
            catch (Exception ex)
            {
                throw new JsonActionException(ex, LookupWebErrorCode.GetData, "Change Management Policy");
            }
        }

        #endregion

        #region LookupController Private Method Declarations

        /// <summary>
        /// Table-based lookup. The request's "value", "query", "start" and "limit" shape the filter
        /// and page passed to DataHelper.GetRecordsPage. Each returned row becomes a LookupItem of
        /// its value and display columns.
        /// </summary>
        private LookupData GetLookupData(string tableName, string valueField, string displayField, string filter, bool includeBlankItem)
        {
            int start = TrackItBaseController.GetRequestParam(Request, "start", 0);
            int limit = TrackItBaseController.GetRequestParam(Request, "limit", 0);

            // A positive "value" asks for the single row with that key, which is typically used to
            // show the text of an already chosen item.
            int value = TrackItBaseController.GetRequestParam(Request, "value", 0);

            string query = Request["query"];
            // In value mode the caller's filter is replaced entirely, "query" is ignored, and one
            // row is fetched with no blank item. For example, valueField WS_NUM and value 42 give
            // the filter "WS_NUM=42".
            if (value > 0)
            {
                filter = String.Format("{0}={1}", valueField, value);
                start = 0;
                limit = 1;
                includeBlankItem = false;
            }
            else if (!String.IsNullOrEmpty(query))
            {
                // Single quotes in the query are doubled inside the LIKE pattern. For example,
                // displayField FullName with query O'Br gives "FullName LIKE 'O''Br%'".
                string queryFilter = String.Format("{0} LIKE '{1}%'", displayField, query.Replace("'", "''"));
                // An existing filter is wrapped in parentheses before AND is added, so that its
                // own "or" cannot bind to the query condition.
                string formatString = String.IsNullOrEmpty(filter) ? "{1}" : "({0}) AND {1}";
                filter = String.Format(formatString, filter, queryFilter);
            }
            int totalRecords;
            // totalRecords receives the count of all matching rows, not only the rows on the
            // returned page.
            DataTable recordsPage = DataHelper.GetRecordsPage(this.ClientCredentials, tableName, valueField,
                new[] { valueField, displayField }, displayField, "ASC", null, filter, start, limit,
                WebGridViewPagingMode.Normal, out totalRecords);

            LookupItemList lookupItemList = new LookupItemList(recordsPage.AsEnumerable()
                .Select(row => new LookupItem(row[valueField], row[displayField].GetStringValue("(Blank)"))));

            // The blank item goes at index 0 only when there is no query. It is not counted in
            // TotalCount.
            if (includeBlankItem && String.IsNullOrEmpty(query))
                lookupItemList.Insert(0, new LookupItem());

            return new LookupData()
            {
                Items = lookupItemList,
                TotalCount = totalRecords
            };
        }

        /// <summary>
        /// Finds the top-level type named typeName. When subTypeName is given, it then finds that
        /// name among the type's children. It returns null if either step finds nothing, and takes
        /// the first match when several share a name.
        /// </summary>
        private static WorkOrderType FindWorkOrderType(DBSession dbSession, string typeName, string subTypeName)
        {
            // The cache instance is created per call and disposed when the search ends.
            using (var cache = CacheFactory.GetInstance())
            {
                var typeParameters = new FilterParameterCollection
                                         {
                                             Parameter.Equal("Name", typeName),
                                             Parameter.IsNull("Parent")
                                         };
                var workOrderTypes = (WorkOrderTypeCollection)cache.GetEntities(CachedEntityType.WorkOrderTypeEntityType, dbSession.Credentials, typeParameters);
                var workOrderType = workOrderTypes.Count > 0 ? workOrderTypes[0] : null;

                // When subTypeName is null or empty, the top-level type itself is returned.
                if (workOrderType != null && !String.IsNullOrEmpty(subTypeName))
                {
                    var subTypeParameters = new FilterParameterCollection
                                                {
                                                    Parameter.Equal("Name", subTypeName),
                                                    Parameter.Equal("Parent", workOrderType)
                                                };
                    var workOrderSubTypes = (WorkOrderTypeCollection)cache.GetEntities(CachedEntityType.WorkOrderTypeEntityType, dbSession.Credentials, subTypeParameters);
                    workOrderType = workOrderSubTypes.Count > 0 ? workOrderSubTypes[0] : null;
                }

                return workOrderType;
            }
        }

        #endregion

        #region Private Methods

        /*
         * request params "start" and "limit" for pagination
         * "start" param used as to the starting of the page of list of items and "limit" is the number of items per page
         * 
         * then formula:
         * (start/limit)+1
         * 
        */
        private static int CalculatePageNumber(int limit, int start)
        {
            // For example, start 50 with limit 25 gives page 3, and start 10 with limit 25 gives
            // page 1. A limit of 0, the default when "limit" is absent, always gives page 1.
            if (limit <= 0)
            {
                return 1; //if showing 0 records or nothing is set... return paging always to page 1
            }
            else
            {
                return (start / limit) + 1;
            }
        }

        /*
         * Params for filters...
         * 
         * displayField is usually the "Name" property of an entity in most cases for this controller
         *
         */
        private static FilterParameterCollection GetFilterParameters(string displayField, string query, params FilterParameter[] extraFilterParameters)
        {
            // The query condition is a case-insensitive starts-with on the display property. Any
            // extra parameters from the caller are appended after it, so both must hold.
            FilterParameterCollection parameters = new FilterParameterCollection();

            if (!String.IsNullOrEmpty(query))
                parameters.Add(Parameter.InsensitiveStartsWith(displayField, query));

            if (extraFilterParameters != null)
                parameters.AddRange(extraFilterParameters);

            return parameters;
        }

        private static LookupItemList GetItemList(IList bomCollection, string valueField, string displayField, bool includeBlankItem)
        {
            LookupItemList itemList = new LookupItemList();

            // The two properties are looked up on the first element's type and then used for every
            // element, so the collection is expected to hold a single entity type.
            if (bomCollection.Count > 0)
            {
                // Reflect to find the specified fields
                PropertyInfo valueProperty = bomCollection[0].GetType().GetProperty(valueField);
                PropertyInfo displayProperty = bomCollection[0].GetType().GetProperty(displayField);

                // When the value property name does not exist on that type, no items are added,
                // and only the optional blank item is returned.
                if (valueProperty != null)
                {
                    foreach (object bomItem in bomCollection)
                    {
                        // Get values for fields via reflection
                        object value = valueProperty.GetValue(bomItem, null);

                        object displayObject = displayProperty.GetValue(bomItem, null);
                        // A null display value becomes an empty string here. This differs from the
                        // "(Blank)" text passed in the table-based path.
                        string display = displayObject == null ? String.Empty : displayObject.ToString();

                        itemList.Add(new LookupItem(value, display));
                    }
                }
            }

            // Inserted after the data items so it always sits at index 0.
            if (includeBlankItem) // insert null item
                itemList.Insert(0, new LookupItem());

            return itemList;
        }

        /// <summary>
        /// Cache-backed lookup. It turns "start" and "limit" into a page size and page number, and
        /// filters by "query" plus the caller's extra parameters. It takes one page and the total
        /// count from the cache, then converts the entities into items through GetItemList.
        /// </summary>
        private LookupData GetLookupData(DBSession databaseSession, string valueField, string displayField,
            CachedEntityType cachedEntityType, bool includeBlankItem, params FilterParameter[] extraFilterParameters)
        {
            int start = TrackItBaseController.GetRequestParam(Request, "start", 0);
            int limit = TrackItBaseController.GetRequestParam(Request, "limit", 0);
            string query = Request["query"];

            // The cache is paged by page number rather than offset. A start that is not a multiple
            // of limit therefore lands on the page containing that offset.
            int pageNumber = CalculatePageNumber(limit, start);
            FilterParameterCollection parameters = GetFilterParameters(displayField, query, extraFilterParameters);

            IBOMCollection caCollection;
            int totalCount = 0;

            using (Cache cache = CacheFactory.GetInstance())
            {
                // totalCount is passed by ref, and the cache sets it to the number of entities
                // matching the filter across all pages.
                caCollection = cache.GetEntities(cachedEntityType, databaseSession.Credentials, limit, pageNumber, parameters, ref totalCount);
            }

            // As in the table-based path, the blank item is suppressed whenever the user has typed
            // a query.
            LookupItemList itemList = GetItemList(caCollection, valueField, displayField, includeBlankItem && String.IsNullOrEmpty(query));

            return new LookupData()
            {
                Items = itemList,
                TotalCount = totalCount
            };
        } 

        #endregion
    }
}
