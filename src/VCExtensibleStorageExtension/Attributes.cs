using System;

namespace VCExtensibleStorageExtension.Attributes
{
    /// <summary>
    /// Marks an IRevitEntity class with the GUID and name of the Schema it is stored under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SchemaAttribute : Attribute
    {
        public SchemaAttribute(string guid, string name)
        {
            GUID = new Guid(guid);
            Name = name;
        }

        public Guid GUID { get; }

        public string Name { get; }
    }

    /// <summary>
    /// Marks a property stored as a schema field of the same name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldAttribute : Attribute
    {
    }
}
