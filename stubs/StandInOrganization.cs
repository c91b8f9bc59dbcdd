// Stand-in for a Dataverse organization, which can't run here: an in-memory IOrganizationService
// holding records by table and metadata objects by MetadataId, with only the members that the
// plug-ins call. Results are copies, so a caller never changes a stored record by accident.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace TELSANIA.StandIns
{
    public class StandInOrganization : IOrganizationService
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> _tables =
            new Dictionary<string, Dictionary<Guid, Entity>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, MetadataBase> _metadata = new Dictionary<Guid, MetadataBase>();

        public Guid OrganizationId { get; } = Guid.NewGuid();
        public Guid UserId { get; } = Guid.NewGuid();
        public Guid BusinessUnitId { get; } = Guid.NewGuid();

        /// <summary>Stores a metadata object under its MetadataId, as the platform holds it.</summary>
        public void AddMetadata(MetadataBase item)
        {
            _metadata[item.MetadataId.Value] = item;
        }

        /// <summary>
        /// Sets a metadata property that only the platform fills in (its SDK setter is not public).
        /// </summary>
        public static T SetPlatformValue<T>(T item, string property, object value)
        {
            typeof(T).GetProperty(property).SetValue(item, value);
            return item;
        }

        /// <summary>Copies of every record in a table.</summary>
        public List<Entity> Records(string table)
        {
            return Table(table).Values.Select(e => Copy(e, null)).ToList();
        }

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            var stored = Copy(entity, null);
            stored.Id = id;
            // The id is written under table name plus "id" for every table, while Dataverse uses
            // each table's own key name (formid for systemform) and also fills system columns such
            // as createdon and ownerid, which this stub leaves unset.
            stored[entity.LogicalName + "id"] = id;
            Table(entity.LogicalName)[id] = stored;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var stored = Find(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
                stored[attribute.Key] = attribute.Value;
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            Table(entityName).Remove(id);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is handled here, while Dataverse also accepts FetchExpression
            // and QueryByAttribute.
            var expression = query as QueryExpression
                ?? throw new NotSupportedException("Only QueryExpression is supported.");

            IEnumerable<Entity> rows = Table(expression.EntityName).Values
                .Where(e => Matches(e, expression.Criteria))
                .SelectMany(e => Join(e, expression.LinkEntities));

            IOrderedEnumerable<Entity> ordered = null;
            foreach (var order in expression.Orders)
            {
                Func<Entity, object> key = e => SortKey(Value(e, order.AttributeName));
                ordered = ordered == null
                    ? (order.OrderType == OrderType.Ascending ? rows.OrderBy(key, Comparer<object>.Default) : rows.OrderByDescending(key, Comparer<object>.Default))
                    : (order.OrderType == OrderType.Ascending ? ordered.ThenBy(key, Comparer<object>.Default) : ordered.ThenByDescending(key, Comparer<object>.Default));
            }
            var all = (ordered ?? rows).ToList();
            if (expression.TopCount.HasValue)
                all = all.Take(expression.TopCount.Value).ToList();

            var result = new EntityCollection { EntityName = expression.EntityName, TotalRecordCount = -1 };
            var page = expression.PageInfo;
            var selected = all;
            if (page != null && page.Count > 0)
            {
                int number = Math.Max(page.PageNumber, 1);
                selected = all.Skip((number - 1) * page.Count).Take(page.Count).ToList();
                result.MoreRecords = all.Count > number * page.Count;
                // This cookie holds only the page number, and an incoming PagingCookie is ignored,
                // while Dataverse builds its cookie from the keys of the page's records.
                result.PagingCookie = "<cookie page=\"" + number + "\" />";
                if (page.ReturnTotalRecordCount)
                    result.TotalRecordCount = all.Count;
            }

            foreach (var row in selected)
            {
                var copy = Copy(row, expression.ColumnSet);
                foreach (var aliased in row.Attributes.Where(a => a.Value is AliasedValue))
                    copy[aliased.Key] = aliased.Value;
                result.Entities.Add(copy);
            }
            return result;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case WhoAmIRequest _:
                    var whoAmI = new WhoAmIResponse();
                    whoAmI.Results["UserId"] = UserId;
                    whoAmI.Results["BusinessUnitId"] = BusinessUnitId;
                    whoAmI.Results["OrganizationId"] = OrganizationId;
                    return whoAmI;
                case SetStateRequest setState:
                    var record = Find(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id);
                    // The state and status are written without the combination check Dataverse
                    // applies.
                    record["statecode"] = setState.State;
                    record["statuscode"] = setState.Status;
                    return new SetStateResponse();
                case RetrieveEntityRequest entity:
                    // These requests are matched by MetadataId alone and get the whole stored
                    // object, while Dataverse also accepts a LogicalName and trims an entity to
                    // the requested EntityFilters.
                    return Respond(new RetrieveEntityResponse(), "EntityMetadata", entity.MetadataId);
                case RetrieveAttributeRequest attribute:
                    return Respond(new RetrieveAttributeResponse(), "AttributeMetadata", attribute.MetadataId);
                case RetrieveRelationshipRequest relationship:
                    return Respond(new RetrieveRelationshipResponse(), "RelationshipMetadata", relationship.MetadataId);
                case RetrieveOptionSetRequest optionSet:
                    return Respond(new RetrieveOptionSetResponse(), "OptionSetMetadata", optionSet.MetadataId);
                default:
                    throw new NotSupportedException(request.GetType().Name + " is not supported by the stand-in organization.");
            }
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate is not supported by the stand-in organization.");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate is not supported by the stand-in organization.");
        }

        private OrganizationResponse Respond(OrganizationResponse response, string key, Guid metadataId)
        {
            if (!_metadata.TryGetValue(metadataId, out var item))
                throw new InvalidOperationException("Could not find metadata with MetadataId = " + metadataId + ".");
            response.Results[key] = item;
            return response;
        }

        private Dictionary<Guid, Entity> Table(string name)
        {
            if (!_tables.TryGetValue(name, out var table))
                _tables[name] = table = new Dictionary<Guid, Entity>();
            return table;
        }

        private Entity Find(string entityName, Guid id)
        {
            if (!Table(entityName).TryGetValue(id, out var entity))
                throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
            return entity;
        }

        private static Entity Copy(Entity source, ColumnSet columns)
        {
            var copy = new Entity(source.LogicalName, source.Id);
            foreach (var attribute in source.Attributes)
            {
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key))
                    copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        /// <summary>One row per match of every link; a left outer link keeps a row without one.</summary>
        private IEnumerable<Entity> Join(Entity row, IEnumerable<LinkEntity> links)
        {
            IEnumerable<Entity> rows = new[] { Copy(row, null) };
            foreach (var link in links)
            {
                rows = rows.SelectMany(current =>
                {
                    var from = Value(current, link.LinkFromAttributeName);
                    var matches = Table(link.LinkToEntityName).Values
                        .Where(e => from != null && Equal(Value(e, link.LinkToAttributeName), from))
                        .ToList();
                    if (matches.Count == 0)
                        return link.JoinOperator == JoinOperator.LeftOuter ? new[] { current } : new Entity[0];
                    // A link without EntityAlias is keyed by its table name here, while Dataverse
                    // generates an alias made of the table name and a number.
                    string alias = link.EntityAlias ?? link.LinkToEntityName;
                    return matches.Select(match =>
                    {
                        var joined = Copy(current, null);
                        foreach (var attribute in Copy(match, link.Columns).Attributes)
                            joined[alias + "." + attribute.Key] = new AliasedValue(link.LinkToEntityName, attribute.Key, attribute.Value);
                        return joined;
                    });
                }).ToList();
            }
            return rows;
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            if (filter == null)
                return true;
            var results = filter.Conditions.Select(c => Matches(entity, c))
                .Concat(filter.Filters.Select(f => Matches(entity, f)));
            return filter.FilterOperator == LogicalOperator.Or && results.Any() ? results.Any(r => r) : results.All(r => r);
        }

        private static bool Matches(Entity entity, ConditionExpression condition)
        {
            var value = Value(entity, condition.AttributeName);
            switch (condition.Operator)
            {
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.Equal:
                    return value != null && Equal(value, condition.Values[0]);
                case ConditionOperator.NotEqual:
                    return value != null && !Equal(value, condition.Values[0]);
                case ConditionOperator.In:
                    return value != null && condition.Values.Any(v => Equal(value, v));
                case ConditionOperator.GreaterEqual:
                    return value != null && Comparer<object>.Default.Compare(SortKey(value), SortKey(condition.Values[0])) >= 0;
                default:
                    // Only five condition operators are handled, while Dataverse supports many
                    // more, such as Like and LessThan.
                    throw new NotSupportedException("Condition operator " + condition.Operator + " is not supported by the stand-in organization.");
            }
        }

        private static object Value(Entity entity, string attribute)
        {
            if (entity.Attributes.TryGetValue(attribute, out var value))
                return value;
            return string.Equals(attribute, entity.LogicalName + "id", StringComparison.OrdinalIgnoreCase) ? (object)entity.Id : null;
        }

        private static bool Equal(object left, object right)
        {
            // SortKey has already lower-cased texts, so plain equality ignores case.
            left = SortKey(left);
            right = SortKey(right);
            if (IsNumber(left) && IsNumber(right))
                return Convert.ToDecimal(left) == Convert.ToDecimal(right);
            return Equals(left, right);
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is long || value is decimal || value is double;
        }

        /// <summary>The comparable part of a value: an id, a choice number, or a lower-cased text.</summary>
        private static object SortKey(object value)
        {
            switch (value)
            {
                case EntityReference reference: return reference.Id;
                case OptionSetValue option: return option.Value;
                case Money money: return money.Value;
                case AliasedValue aliased: return SortKey(aliased.Value);
                case string text: return text.ToLowerInvariant();
                default: return value;
            }
        }
    }
}
