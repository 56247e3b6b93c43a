/*
 * Contracts for mapping IRevitEntity classes to Revit extensible storage. One builds a Schema from
 * a type, one adds a field for a property, and one converts between Entity objects and typed
 * entity objects.
 */
using System;

namespace VCExtensibleStorageExtension
{
    using System;
    using System.Reflection;
    using Autodesk.Revit.DB.ExtensibleStorage;

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface ISchemaCreator
    {
        Schema CreateSchema(Type type);
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IFieldFactory
    {
        FieldBuilder CreateField(
            SchemaBuilder schemaBuilder,
            PropertyInfo propertyInfo);
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IEntityConverter
    {
        Entity Convert(IRevitEntity revitEntity);

        /// <summary>
        /// The class constraint lets implementations create the typed object and return null.
        /// </summary>
        TRevitEntity Convert<TRevitEntity>(Entity entity)
            where TRevitEntity : class, IRevitEntity;
    }
}
