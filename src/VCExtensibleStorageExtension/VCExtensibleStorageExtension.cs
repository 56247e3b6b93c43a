using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using VCExtensibleStorageExtension.Attributes;

namespace VCExtensibleStorageExtension
{
    /// <summary>
    /// A class stored as an extensible storage entity: it carries a Schema attribute and its
    /// stored properties carry Field attributes.
    /// </summary>
    public interface IRevitEntity
    {
    }

    /// <summary>
    /// Lets code that imports only this namespace, such as DetectionUtils, write entities. It
    /// hands on to ElementExtensions.SetEntity; being generic, it is picked over that method
    /// without ambiguity when both namespaces are imported.
    /// </summary>
    public static class RevitEntityExtensions
    {
        public static void SetEntity<TRevitEntity>(this Element element, TRevitEntity revitEntity)
            where TRevitEntity : class, IRevitEntity
        {
            ElementExtensions.ElementExtensions.SetEntity(element, revitEntity);
        }
    }

    /// <summary>
    /// Returns the registered schema with the type's GUID, or builds it from the Field properties.
    /// </summary>
    public class SchemaCreator : ISchemaCreator
    {
        private readonly IFieldFactory fieldFactory = new FieldFactory();

        public Schema CreateSchema(Type type)
        {
            SchemaAttribute schemaAttribute = type.GetCustomAttribute<SchemaAttribute>();
            if (schemaAttribute == null)
            {
                throw new InvalidOperationException(type.Name + " has no Schema attribute");
            }
            Schema schema = Schema.Lookup(schemaAttribute.GUID);
            if (schema != null)
            {
                return schema;
            }
            SchemaBuilder schemaBuilder = new SchemaBuilder(schemaAttribute.GUID);
            schemaBuilder.SetSchemaName(schemaAttribute.Name);
            foreach (PropertyInfo propertyInfo in EntityConverter.GetFieldProperties(type))
            {
                fieldFactory.CreateField(schemaBuilder, propertyInfo);
            }
            return schemaBuilder.Finish();
        }
    }

    /// <summary>
    /// Simple fields only, for the types the entities use: int, string and bool.
    /// </summary>
    public class FieldFactory : IFieldFactory
    {
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            Type type = propertyInfo.PropertyType;
            if (type != typeof(int) && type != typeof(string) && type != typeof(bool))
            {
                throw new NotSupportedException("Field type " + type.Name + " of " + propertyInfo.Name + " is not supported");
            }
            return schemaBuilder.AddSimpleField(propertyInfo.Name, type);
        }
    }

    /// <summary>
    /// Copies Field properties to and from entity fields of the same name. A null string is stored
    /// as an empty string, and an empty string is read back as null.
    /// </summary>
    public class EntityConverter : IEntityConverter
    {
        private readonly ISchemaCreator schemaCreator;

        public EntityConverter(ISchemaCreator schemaCreator)
        {
            this.schemaCreator = schemaCreator;
        }

        public Entity Convert(IRevitEntity revitEntity)
        {
            Type type = revitEntity.GetType();
            Entity entity = new Entity(schemaCreator.CreateSchema(type));
            foreach (PropertyInfo propertyInfo in GetFieldProperties(type))
            {
                object value = propertyInfo.GetValue(revitEntity);
                if (propertyInfo.PropertyType == typeof(int))
                {
                    entity.Set<int>(propertyInfo.Name, (int)value);
                }
                else if (propertyInfo.PropertyType == typeof(bool))
                {
                    entity.Set<bool>(propertyInfo.Name, (bool)value);
                }
                else
                {
                    entity.Set<string>(propertyInfo.Name, (string)value ?? "");
                }
            }
            return entity;
        }

        public TRevitEntity Convert<TRevitEntity>(Entity entity)
            where TRevitEntity : class, IRevitEntity
        {
            TRevitEntity revitEntity = (TRevitEntity)Activator.CreateInstance(typeof(TRevitEntity));
            foreach (PropertyInfo propertyInfo in GetFieldProperties(typeof(TRevitEntity)))
            {
                if (propertyInfo.PropertyType == typeof(int))
                {
                    propertyInfo.SetValue(revitEntity, entity.Get<int>(propertyInfo.Name));
                }
                else if (propertyInfo.PropertyType == typeof(bool))
                {
                    propertyInfo.SetValue(revitEntity, entity.Get<bool>(propertyInfo.Name));
                }
                else
                {
                    string value = entity.Get<string>(propertyInfo.Name);
                    propertyInfo.SetValue(revitEntity, string.IsNullOrEmpty(value) ? null : value);
                }
            }
            return revitEntity;
        }

        internal static IEnumerable<PropertyInfo> GetFieldProperties(Type type)
        {
            return type.GetProperties().Where(q => q.GetCustomAttribute<FieldAttribute>() != null);
        }
    }
}
