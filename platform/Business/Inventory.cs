/*
 * Builds the asset type hierarchy and the inventory search handlers.
 * GetAllHierarchicalAssetTypeInfos reads every AssetType row in one query, links each type to its
 * parent through a dictionary keyed by Id, and then AddChildren walks depth first from the roots
 * to flatten the tree into pre-order. The search methods only create handlers or run them through
 * the shared base helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.Inventory;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;

namespace TrackIt.Business.Inventory
{
    public static class InventoryFactory
    {
        public static Inventory GetInstance(Credentials credentials)
        {
            return new Inventory(credentials);
        }
    }

    public class Inventory : BusinessService
    {
        public Inventory(Credentials credentials) : base(credentials)
        {
        }

        /// <summary>
        /// All asset types, each parent followed by its children, siblings by name.
        /// </summary>
        public AssetTypeInfoCollection GetAllHierarchicalAssetTypeInfos(DBSession session)
        {
            // A single query; the hierarchy is built in memory.
            var rows = session.Query("SELECT Id, LocalizedName, SystemAssetTypeId, ParentId FROM AssetType")
                              .Rows.Cast<DataRow>().ToList();
            // Keyed by Id, so each ParentId must be an Id among these rows, or the lookup below
            // throws KeyNotFoundException.
            var types = rows.ToDictionary(r => Convert.ToInt32(r["Id"]), r => new AssetTypeInfo
            {
                Id = Convert.ToInt32(r["Id"]),
                LocalizedName = (string)r["LocalizedName"],
                SystemAssetTypeId = Convert.ToInt32(r["SystemAssetTypeId"])
            });
            // Parents are linked in a second pass so that a child row may come before its parent
            // row.
            foreach (var row in rows.Where(r => !(r["ParentId"] is DBNull)))
            {
                types[Convert.ToInt32(row["Id"])].Parent = types[Convert.ToInt32(row["ParentId"])];
            }
            var result = new AssetTypeInfoCollection();
            // A null parent starts from the roots. For example, a root Hardware with children
            // Laptop and Desktop gives Hardware, Desktop, Laptop.
            AddChildren(result, types.Values.ToList(), null);
            return result;
        }

        private static void AddChildren(AssetTypeInfoCollection result, List<AssetTypeInfo> all, AssetTypeInfo parent)
        {
            // The == check compares references, which matches because every Parent is taken from
            // the same dictionary. A type whose parent chain never reaches a root is never added.
            foreach (var type in all.Where(t => t.Parent == parent).OrderBy(t => t.LocalizedName))
            {
                result.Add(type);
                AddChildren(result, all, type);
            }
        }

        /// <summary>
        /// Only builds a handler over Asset's Name and Description; the session is unused.
        /// </summary>
        public SearchHandler SearchInventory(DBSession session, string searchText)
        {
            return new SearchHandler("Asset", new[] { "Name", "Description" }, searchText);
        }

        public DataSet GetInventorySearchResults(DBSession session, SearchHandler searchHandler)
        {
            return GetSearchResults(searchHandler);
        }
    }
}
