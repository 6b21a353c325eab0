// Stand-in for the host platform's ORM: dynamic objects, form metadata read from one small XML
// document per form (table t_stub_formmetadata), and the view, save, delete and metadata services.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public class DynamicProperty
    {
        public DynamicProperty(string name, Type propertyType, DynamicObjectType itemType = null) { Name = name; PropertyType = propertyType; ItemType = itemType; }
        public string Name { get; }
        public Type PropertyType { get; }
        /// <summary>The element type of a collection property.</summary>
        public DynamicObjectType ItemType { get; }
        public object GetValue(DynamicObject obj) => obj[Name];
        public object GetValueFast(DynamicObject obj) => obj[Name];
    }

    public class DynamicPropertyCollection : List<DynamicProperty>
    {
        public bool ContainsKey(string name) => this.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public DynamicProperty this[string name] => this.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public class DynamicObjectType
    {
        public DynamicObjectType(string name) { Name = name; }
        public string Name { get; }
        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
        /// <summary>The form whose head entity this type describes, if any.</summary>
        public FormMetadata Form { get; set; }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            foreach (var p in type.Properties.Where(p => p.ItemType != null)) _values[p.Name] = new DynamicObjectCollection(p.ItemType);
        }

        public DynamicObjectType DynamicObjectType { get; }

        public object this[string name]
        {
            get
            {
                if (_values.TryGetValue(name, out var v)) return v;
                // A declared property that was never set reads as its type's default value.
                var type = DynamicObjectType.Properties[name]?.PropertyType;
                return type != null && type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            set => _values[name] = value;
        }

        internal bool IsSet(string name) => _values.ContainsKey(name);
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType itemType) { DynamicObjectType = itemType; }
        public DynamicObjectType DynamicObjectType { get; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        public string Id { get; set; }
        public string PkFieldName { get; set; }
        public bool IsBaseDataTypeControl { get; set; }
        public string MasterPKFieldName { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string TableName { get; set; }
        public string EntryPkFieldName { get; set; }
        public Type PkFieldType { get; set; }
        public int ElementType { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
        public DynamicObjectType DynamicObjectType { get; set; }
    }

    public class HeadEntity : Entity { }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; set; }
        public string FieldName { get; set; }
        public string TableName => Entity.TableName;
        public string EntityKey => Entity.Key;
        public Entity Entity { get; set; }
        public DynamicProperty DynamicProperty { get; set; }
    }

    public class CheckBoxField : Field { }

    public class AttachmentCountField : Field { }

    public class AttachmentField : Field
    {
        public DynamicProperty FileInfosRefProperty { get; set; }
        public DynamicObjectType FileInfoObjectType { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public static class ElementType
    {
        public const int EntityTypeMain = 34;
        public const int EntityTypeDetail = 35;
        public const int ExtEntryDetail = 60502;
    }

    public class BusinessInfo
    {
        internal Form Form { get; set; }
        public List<Entity> Entrys { get; } = new List<Entity>();
        public Form GetForm() => Form;
        public DynamicObjectType GetDynamicObjectType() => Entrys[0].DynamicObjectType;
        public Entity GetEntity(string key) => Entrys.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        public List<Field> GetFieldList() => Entrys.SelectMany(e => e.Fields).ToList();
        public Field GetField(string key) => GetFieldList().FirstOrDefault(f => f.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A form read from its XML definition: &lt;Form Id BaseDataTypeControl MasterPk&gt; holding
    /// &lt;Entity Key Table Pk PkType Type [ParentPk]&gt; elements (the first is the head), each
    /// holding &lt;Field Key [Type]&gt;. Field keys carry the F prefix, properties drop it.
    /// </summary>
    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; } = new BusinessInfo();

        public static FormMetadata Parse(string xml)
        {
            var root = XElement.Parse(xml);
            var meta = new FormMetadata();
            var info = meta.BusinessInfo;
            info.Form = new Form
            {
                Id = (string)root.Attribute("Id"),
                IsBaseDataTypeControl = (bool?)root.Attribute("BaseDataTypeControl") ?? false,
                MasterPKFieldName = (string)root.Attribute("MasterPk")
            };
            foreach (var e in root.Elements("Entity"))
            {
                bool head = info.Entrys.Count == 0;
                var entity = head ? new HeadEntity() : new Entity();
                entity.Key = (string)e.Attribute("Key");
                entity.Name = (string)e.Attribute("Name") ?? entity.Key;
                entity.TableName = (string)e.Attribute("Table");
                entity.EntryPkFieldName = (string)e.Attribute("Pk");
                entity.PkFieldType = ClrType((string)e.Attribute("PkType") ?? "int");
                entity.ElementType = head ? ElementType.EntityTypeMain : (int?)e.Attribute("Type") ?? ElementType.EntityTypeDetail;
                var type = new DynamicObjectType(entity.Key);
                type.Properties.Add(new DynamicProperty(PropertyName(entity.EntryPkFieldName), entity.PkFieldType));
                foreach (var f in e.Elements("Field"))
                {
                    var kind = ((string)f.Attribute("Type") ?? "text").ToLowerInvariant();
                    Field field = kind == "checkbox" ? new CheckBoxField() : kind == "attachmentcount" ? new AttachmentCountField() : kind == "attachment" ? new AttachmentField() : new Field();
                    field.Key = (string)f.Attribute("Key");
                    field.FieldName = (string)f.Attribute("Column") ?? field.Key;
                    field.Entity = entity;
                    field.DynamicProperty = new DynamicProperty(PropertyName(field.Key), kind == "checkbox" ? typeof(bool) : ClrType(kind));
                    type.Properties.Add(field.DynamicProperty);
                    if (field is AttachmentField attachment)
                    {
                        attachment.FileInfoObjectType = new DynamicObjectType(field.Key + "FileInfo");
                        attachment.FileInfoObjectType.Properties.Add(new DynamicProperty("FileID", typeof(string)));
                        attachment.FileInfoObjectType.Properties.Add(new DynamicProperty("FileName", typeof(string)));
                        attachment.FileInfoObjectType.Properties.Add(new DynamicProperty("FileSize", typeof(long)));
                        attachment.FileInfosRefProperty = new DynamicProperty(field.DynamicProperty.Name + "FileInfos", typeof(DynamicObjectCollection), attachment.FileInfoObjectType);
                        type.Properties.Add(attachment.FileInfosRefProperty);
                    }
                    entity.Fields.Add(field);
                }
                entity.DynamicObjectType = type;
                if (!head) info.Entrys[0].DynamicObjectType.Properties.Add(new DynamicProperty(entity.Key, typeof(DynamicObjectCollection), type));
                info.Entrys.Add(entity);
            }
            info.Form.PkFieldName = info.Entrys[0].EntryPkFieldName;
            info.Entrys[0].DynamicObjectType.Form = meta;
            return meta;
        }

        internal static string PropertyName(string key) => key.StartsWith("F", StringComparison.OrdinalIgnoreCase) ? key.Substring(1) : key;

        private static Type ClrType(string kind)
        {
            switch (kind)
            {
                case "int": case "attachmentcount": return typeof(int);
                case "long": return typeof(long);
                case "datetime": return typeof(DateTime);
                case "binary": return typeof(byte[]);
                default: return typeof(string);
            }
        }

        internal Entity Head => BusinessInfo.Entrys[0];

        internal IEnumerable<Tuple<string, DynamicProperty>> Columns() =>
            new[] { Tuple.Create(Head.EntryPkFieldName, Head.DynamicObjectType.Properties[0]) }
                .Concat(Head.Fields.Select(f => Tuple.Create(f.FieldName, f.DynamicProperty)));
    }

    public class LocaleValue
    {
        public LocaleValue(string value, int lcid) { Value = value; LCID = lcid; }
        public string Value { get; }
        public int LCID { get; }
        public override string ToString() => Value;
    }

    public class EnumItem
    {
        public string EnumId { get; set; }
        public string Value { get; set; }
        public int Seq { get; set; }
        public LocaleValue Caption { get; set; }
    }

    public class EnumObject
    {
        public List<EnumItem> Items { get; } = new List<EnumItem>();
    }

    public class SelectorItemInfo
    {
        public SelectorItemInfo(string key) { Key = key; }
        public string Key { get; }
    }

    public class OQLFilterHeadEntityItem
    {
        public string FilterString { get; set; }
    }

    public class OQLFilter : List<OQLFilterHeadEntityItem>
    {
        public static OQLFilter CreateHeadEntityFilter(string filter) => new OQLFilter { new OQLFilterHeadEntityItem { FilterString = filter } };
        internal string Where => string.Join(" AND ", this.Where(i => !string.IsNullOrWhiteSpace(i.FilterString)).Select(i => "(" + i.FilterString + ")"));
    }
}

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntity
    {
        public ExtendedDataEntity(DynamicObject dataEntity) { DataEntity = dataEntity; }
        public DynamicObject DataEntity { get; }
    }

    /// <summary>The head rows and every entry row of a set of data packages, by entity key.</summary>
    public class ExtendedDataEntitySet
    {
        private readonly Dictionary<string, List<ExtendedDataEntity>> _rows = new Dictionary<string, List<ExtendedDataEntity>>(StringComparer.OrdinalIgnoreCase);

        public void Parse(IEnumerable<DynamicObject> dataEntities, BusinessInfo businessInfo)
        {
            var heads = dataEntities.ToList();
            _rows[businessInfo.Entrys[0].Key] = heads.Select(o => new ExtendedDataEntity(o)).ToList();
            foreach (var entry in businessInfo.Entrys.Skip(1))
            {
                _rows[entry.Key] = heads.SelectMany(o => o[entry.Key] as DynamicObjectCollection ?? new DynamicObjectCollection(entry.DynamicObjectType))
                    .Select(o => new ExtendedDataEntity(o)).ToList();
            }
        }

        public ExtendedDataEntity[] FindByEntityKey(string entityKey) => _rows.TryGetValue(entityKey, out var rows) ? rows.ToArray() : new ExtendedDataEntity[0];
    }
}

namespace Kingdee.BOS.App.Core
{
    public class MetaDataService : IMetaDataService
    {
        /// <summary>
        /// loadReference is ignored, and the form is parsed from one XML row of T_STUB_FORMMETADATA
        /// rather than from the platform's stored form metadata. Here a form without a row gives
        /// null.
        /// </summary>
        public FormMetadata Load(Context ctx, string formId, bool loadReference = true)
        {
            var xml = DBUtils.ExecuteScalar<string>(ctx, "SELECT FXML FROM T_STUB_FORMMETADATA WHERE FID = @FID", null, new SqlParam("@FID", KDDbType.String, formId));
            return xml == null ? null : FormMetadata.Parse(xml);
        }

        internal static FormMetadata Require(Context ctx, string formId) =>
            new MetaDataService().Load(ctx, formId) ?? throw new KDException("MetaDataService", $"Form '{formId}' has no metadata.");
    }

    public class ViewService : IViewService
    {
        public DynamicObject[] Load(Context ctx, string formId, List<SelectorItemInfo> selectors, OQLFilter filter)
        {
            var meta = MetaDataService.Require(ctx, formId);
            var columns = meta.Columns().Where((c, i) => i == 0 || selectors == null || selectors.Any(s => s.Key.Equals(c.Item1, StringComparison.OrdinalIgnoreCase) || s.Key.Equals(c.Item2.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            var where = filter?.Where;
            var sql = $"SELECT {string.Join(", ", columns.Select(c => c.Item1))} FROM {meta.Head.TableName}" + (string.IsNullOrEmpty(where) ? string.Empty : " WHERE " + where);
            var result = new List<DynamicObject>();
            using (var reader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (reader.Read())
                {
                    var obj = new DynamicObject(meta.Head.DynamicObjectType);
                    for (int i = 0; i < columns.Count; i++) obj[columns[i].Item2.Name] = FromDb(reader.GetValue(i), columns[i].Item2.PropertyType);
                    result.Add(obj);
                }
            }
            return result.ToArray();
        }

        internal static object FromDb(object value, Type type)
        {
            if (type == typeof(bool)) return Kingdee.BOS.Util.ObjectUtils.Object2Bool(value);
            return value == DBNull.Value ? null : value;
        }
    }

    public class SaveService
    {
        /// <summary>Updates the row whose primary key is set and exists, otherwise inserts it, with a new id when none is set.</summary>
        public DynamicObject[] Save(Context ctx, DynamicObject[] dataObjects)
        {
            foreach (var obj in dataObjects)
            {
                var meta = obj.DynamicObjectType.Form;
                // Only the head table is written. Entry collections on the object are not saved in
                // this stub, unlike the platform's save service, which writes entry rows too.
                var columns = meta.Columns().ToList();
                var pk = columns[0];
                var pkType = meta.Head.PkFieldType == typeof(string) ? KDDbType.String : KDDbType.Int64;
                var set = columns.Skip(1).Where(c => obj.IsSet(c.Item2.Name)).ToList();
                var ps = set.Select(c => new SqlParam("@" + c.Item1, KDDbType.String, ToDb(obj[c.Item2.Name]))).ToList();
                var id = obj[pk.Item2.Name];
                bool exists = !IsBlank(id) && DBUtils.ExecuteScalar<int>(ctx, $"SELECT COUNT(1) FROM {meta.Head.TableName} WHERE {pk.Item1} = @PK", 0, new SqlParam("@PK", pkType, id)) > 0;
                if (exists && set.Count > 0)
                {
                    ps.Add(new SqlParam("@PK", pkType, id));
                    DBUtils.Execute(ctx, $"UPDATE {meta.Head.TableName} SET {string.Join(", ", set.Select(c => c.Item1 + " = @" + c.Item1))} WHERE {pk.Item1} = @PK", ps);
                }
                else if (!exists)
                {
                    if (IsBlank(id))
                    {
                        id = pkType == KDDbType.String ? (object)Guid.NewGuid().ToString()
                            : DBUtils.ExecuteScalar<long>(ctx, $"SELECT GREATEST(COALESCE(MAX({pk.Item1}), 0), 0) + 1 FROM {meta.Head.TableName}", 1);
                        obj[pk.Item2.Name] = id;
                    }
                    ps.Add(new SqlParam("@PK", pkType, id));
                    DBUtils.Execute(ctx, $"INSERT INTO {meta.Head.TableName}({string.Join(", ", new[] { pk.Item1 }.Concat(set.Select(c => c.Item1)))}) VALUES (@PK{string.Concat(set.Select(c => ", @" + c.Item1))})", ps);
                }
            }
            return dataObjects;
        }

        private static object ToDb(object value) => value is bool b ? (b ? "1" : "0") : value;

        private static bool IsBlank(object id) => id == null || string.IsNullOrWhiteSpace(id.ToString()) || id.ToString() == "0";
    }

    public class DeleteService
    {
        public void Delete(Context ctx, string formId, object[] pkIds, object option, string operationNumber)
        {
            Delete(ctx, pkIds, MetaDataService.Require(ctx, formId).BusinessInfo.GetDynamicObjectType());
        }

        public void Delete(Context ctx, object[] pkIds, DynamicObjectType type)
        {
            var head = type.Form.BusinessInfo.Entrys[0];
            var pkType = head.PkFieldType == typeof(string) ? KDDbType.String : KDDbType.Int64;
            foreach (var id in pkIds)
            {
                DBUtils.Execute(ctx, $"DELETE FROM {head.TableName} WHERE {head.EntryPkFieldName} = @PK", new SqlParam("@PK", pkType, id));
            }
        }
    }
}
