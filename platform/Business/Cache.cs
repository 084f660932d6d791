/*
 * Reads lookup entities straight from their database tables. Each CachedEntityType static names an
 * entity class, its collection type, the table and an optional fixed row condition.
 * Cache.GetEntities joins that condition with one SQL clause per filter parameter, counts the
 * matches, fetches the requested page in Id order, and fills the entities by reflection from
 * columns with the same names as their writable public properties. Properties whose type is a
 * class other than string are references: they map to a NAMEId column and are filled as new
 * instances carrying only the Id. Each call queries the database; nothing is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Common;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.Credential;
using TrackIt.Utility.Filter;

namespace TrackIt.Business.Cache
{
    /// <summary>
    /// A kind of entity the cache serves: its class, its collection, the table that holds it and
    /// the condition that picks its rows from that table. Columns bear the properties' names; a
    /// property that holds another entity is the column NAMEId.
    /// </summary>
    public class CachedEntityType
    {
        /// <summary>
        /// Each static is built once, when the type is initialized; one table can back several
        /// entity types through different conditions.
        /// </summary>
        public static readonly CachedEntityType WorkOrderStatusInfoEntityType = Of<WorkOrderStatusInfo>("WorkOrderStatus");
        public static readonly CachedEntityType PriorityInfoEntityType = Of<PriorityInfo>("Priority");
        public static readonly CachedEntityType LocationInfoEntityType = Of<LocationInfo>("Location");
        public static readonly CachedEntityType DepartmentInfoEntityType = Of<DepartmentInfo>("Department");
        public static readonly CachedEntityType DepartmentNumberInfoEntityType = Of<DepartmentNumberInfo>("DepartmentNumber");
        /// <summary>
        /// The eight UserLookup types share one class and table and differ only by LookupNumber;
        /// the condition text is placed into the WHERE clause as it stands.
        /// </summary>
        public static readonly CachedEntityType UserLookup1InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 1");
        public static readonly CachedEntityType UserLookup2InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 2");
        public static readonly CachedEntityType UserLookup3InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 3");
        public static readonly CachedEntityType UserLookup4InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 4");
        public static readonly CachedEntityType UserLookup5InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 5");
        public static readonly CachedEntityType UserLookup6InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 6");
        public static readonly CachedEntityType UserLookup7InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 7");
        public static readonly CachedEntityType UserLookup8InfoEntityType = Of<UserLookupInfo>("UserLookup", "LookupNumber = 8");
        /// <summary>
        /// This type lists only rows with IsEnabled = 1, while AllTechnicianInfoEntityType lists
        /// every row of the same table.
        /// </summary>
        public static readonly CachedEntityType TechnicianInfoEntityType = Of<TechnicianInfo>("Technician", "IsEnabled = 1");
        public static readonly CachedEntityType AllTechnicianInfoEntityType = Of<TechnicianInfo>("Technician");
        /// <summary>
        /// Built directly because its collection type is WorkOrderTypeCollection, not
        /// BOMCollection&lt;WorkOrderType&gt;. GetEntities creates that collection through
        /// Activator and casts it to IBOMCollection, so it needs a public parameterless constructor
        /// and must implement that interface.
        /// </summary>
        public static readonly CachedEntityType WorkOrderTypeEntityType = new CachedEntityType(typeof(WorkOrderType), typeof(WorkOrderTypeCollection), "WorkOrderType", null);
        /// <summary>
        /// The three note category types share one table and differ only by NoteType 0, 1 or 2.
        /// </summary>
        public static readonly CachedEntityType TechnicianWorkOrderNoteCategoryEntityType = Of<WorkOrderNoteCategory>("WorkOrderNoteCategory", "NoteType = 0");
        public static readonly CachedEntityType IssueDescriptionWorkOrderNoteCategoryEntityType = Of<WorkOrderNoteCategory>("WorkOrderNoteCategory", "NoteType = 1");
        public static readonly CachedEntityType ResolutionWorkOrderNoteCategoryEntityType = Of<WorkOrderNoteCategory>("WorkOrderNoteCategory", "NoteType = 2");
        public static readonly CachedEntityType NetworkInfoEntityType = Of<NetworkInfo>("Network");
        public static readonly CachedEntityType VendorInfoEntityType = Of<VendorInfo>("Vendor");
        public static readonly CachedEntityType ChangeManagementPolicyEntityType = Of<ChangeManagementPolicy>("ChangeManagementPolicy");

        /// <summary>
        /// Private, so the set of entity types is fixed to the statics above.
        /// </summary>
        private CachedEntityType(Type entityType, Type collectionType, string table, string condition)
        {
            EntityType = entityType;
            CollectionType = collectionType;
            Table = table;
            Condition = condition;
        }

        public Type EntityType { get; private set; }
        public Type CollectionType { get; private set; }
        public string Table { get; private set; }
        public string Condition { get; private set; }

        /// <summary>
        /// A null condition means no fixed condition is added to the query.
        /// </summary>
        private static CachedEntityType Of<T>(string table, string condition = null)
        {
            return new CachedEntityType(typeof(T), typeof(BOMCollection<T>), table, condition);
        }
    }

    public static class CacheFactory
    {
        /// <summary>
        /// Returns a new Cache on each call; the class holds no state, so instances are
        /// interchangeable.
        /// </summary>
        public static Cache GetInstance()
        {
            return new Cache();
        }
    }

    /// <summary>
    /// Serves entities of the cached types, filtered and paged, read from their tables.
    /// </summary>
    public class Cache : IDisposable
    {
        /// <summary>
        /// Passes limit 0, so paging is off and every match is returned; page 1 is then ignored and
        /// the count is discarded.
        /// </summary>
        public IBOMCollection GetEntities(CachedEntityType entityType, Credentials credentials, FilterParameterCollection parameters)
        {
            int totalCount = 0;
            return GetEntities(entityType, credentials, 0, 1, parameters, ref totalCount);
        }

        /// <summary>
        /// One page (1-based; a limit of 0 or less gives all) of the matching entities in id order;
        /// totalCount gets the number of all matching ones.
        /// </summary>
        public IBOMCollection GetEntities(CachedEntityType entityType, Credentials credentials, int limit, int page,
            FilterParameterCollection parameters, ref int totalCount)
        {
            if (entityType == null)
            {
                throw new ArgumentNullException("entityType");
            }
            // args collects the values in order. Each ToSql call appends at most one value and
            // refers to it as @pN, where N is its index, so the clause text and the values stay
            // aligned.
            var args = new List<object>();
            var conditions = new List<string>();
            if (entityType.Condition != null)
            {
                conditions.Add(entityType.Condition);
            }
            // Null parameters count as no filters. For example, UserLookup2 with a Name
            // starts-with filter gives the conditions "LookupNumber = 2" and "Name LIKE @p0 ESCAPE
            // ...", with args holding the escaped text followed by %.
            conditions.AddRange((parameters ?? new FilterParameterCollection()).Select(p => ToSql(entityType, p, args)));
            // With no conditions the WHERE clause is left out and every row of the table matches.
            var where = conditions.Count == 0 ? String.Empty : " WHERE " + String.Join(" AND ", conditions);

            // The count uses the same WHERE clause and args, so totalCount covers every match
            // regardless of paging.
            totalCount = Convert.ToInt32(Core.DataAccess.DataAccess.Query("SELECT COUNT(*) FROM " + entityType.Table + where, args.ToArray()).Rows[0][0]);
            // A page below 1 counts as 1. For example, limit 20 and page 3 give LIMIT 20 OFFSET
            // 40; a limit of 0 or less adds no clause.
            var paging = limit > 0 ? String.Format(" LIMIT {0} OFFSET {1}", limit, (Math.Max(page, 1) - 1) * limit) : String.Empty;
            // Ordering by Id gives the pages a fixed order, so consecutive pages of an unchanged
            // table with unique Ids do not repeat rows.
            var rows = Core.DataAccess.DataAccess.Query("SELECT * FROM " + entityType.Table + where + " ORDER BY Id" + paging, args.ToArray());

            // CollectionType must have a parameterless constructor and implement IBOMCollection,
            // or the creation or the cast throws.
            var collection = (IBOMCollection)Activator.CreateInstance(entityType.CollectionType);
            foreach (DataRow row in rows.Rows)
            {
                collection.Add(ToEntity(entityType.EntityType, row));
            }
            return collection;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Turns one filter into SQL and adds at most one value to args. Field must name a public
        /// property of the entity class, otherwise this throws, so column names only ever come from
        /// property names.
        /// </summary>
        private static string ToSql(CachedEntityType entityType, FilterParameter parameter, List<object> args)
        {
            var property = entityType.EntityType.GetProperty(parameter.Field);
            if (property == null)
            {
                throw new ArgumentException(String.Format("{0} has no property {1}.", entityType.EntityType.Name, parameter.Field));
            }
            // A reference property filters on its NAMEId column; for example, a property Location
            // becomes LocationId.
            var column = IsEntity(property.PropertyType) ? property.Name + "Id" : property.Name;
            switch (parameter.Operator)
            {
                // IsNull ignores Value and adds no argument.
                case FilterOperator.IsNull:
                    return column + " IS NULL";
                case FilterOperator.InsensitiveStartsWith:
                    // Value is cast to string, so this operator needs a string value. The escaped
                    // text followed by % matches any value that begins with it, and ESCAPE
                    // declares backslash as the pattern's escape character.
                    args.Add(Core.DataAccess.DatabaseDialectHelper.EscapeLikeText((string)parameter.Value) + "%");
                    return String.Format("{0} LIKE @p{1} ESCAPE '\\'", column, args.Count - 1);
                // Every other operator becomes equality. An entity value is replaced by its Id
                // property, so passing a whole LocationInfo filters LocationId by that object's
                // id; any other value, null included, is bound as it is.
                default:
                    var value = parameter.Value;
                    args.Add(value != null && IsEntity(value.GetType()) ? value.GetType().GetProperty("Id").GetValue(value, null) : value);
                    return String.Format("{0} = @p{1}", column, args.Count - 1);
            }
        }

        /// <summary>
        /// Any class type except string counts as an entity; value types, including nullable ones,
        /// and string are plain columns.
        /// </summary>
        private static bool IsEntity(Type type)
        {
            return type.IsClass && type != typeof(string);
        }

        /// <summary>
        /// An entity from its row; a referenced entity is given with its id only.
        /// </summary>
        private static object ToEntity(Type type, DataRow row)
        {
            // Needs a public parameterless constructor on the entity class.
            var entity = Activator.CreateInstance(type);
            // Read-only properties are skipped.
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                if (IsEntity(property.PropertyType))
                {
                    var idColumn = property.Name + "Id";
                    // A missing or NULL id column leaves the property at its default, null.
                    if (row.Table.Columns.Contains(idColumn) && !(row[idColumn] is DBNull))
                    {
                        // The reference is a new instance with only Id set; its other properties
                        // keep their defaults, not the referenced row's values.
                        var reference = Activator.CreateInstance(property.PropertyType);
                        property.PropertyType.GetProperty("Id").SetValue(reference, Convert.ToInt32(row[idColumn]), null);
                        property.SetValue(entity, reference, null);
                    }
                }
                else if (row.Table.Columns.Contains(property.Name) && !(row[property.Name] is DBNull))
                {
                    // Convert.ChangeType converts the column value to the property type, for
                    // example a long 5 to an int property; a missing or NULL column leaves the
                    // property at its default.
                    property.SetValue(entity, Convert.ChangeType(row[property.Name], property.PropertyType), null);
                }
            }
            return entity;
        }
    }
}
