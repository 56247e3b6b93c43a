using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace VCExtensibleStorageExtension.ElementExtensions
{
    /// <summary>
    /// Reads and writes IRevitEntity objects on elements as extensible storage entities. Setting
    /// needs an open transaction, as Element.SetEntity does.
    /// </summary>
    public static class ElementExtensions
    {
        /// <summary>
        /// Null when the element has no entity of TRevitEntity's schema.
        /// </summary>
        public static TRevitEntity GetEntity<TRevitEntity>(this Element element)
            where TRevitEntity : class, IRevitEntity
        {
            ISchemaCreator schemaCreator = new SchemaCreator();
            Schema schema = schemaCreator.CreateSchema(typeof(TRevitEntity));
            Entity entity = element.GetEntity(schema);
            if (entity == null || !entity.IsValid())
            {
                return null;
            }
            IEntityConverter converter = new EntityConverter(schemaCreator);
            return converter.Convert<TRevitEntity>(entity);
        }

        public static void SetEntity(this Element element, IRevitEntity revitEntity)
        {
            IEntityConverter converter = new EntityConverter(new SchemaCreator());
            element.SetEntity(converter.Convert(revitEntity));
        }
    }
}
