// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Set&lt;T&gt;(Field, value) below skips the type check that the by-name overload makes
    /// through Check, so any value type is stored, whereas Revit throws when T does not match the
    /// field's type.
    /// </summary>
    public class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class FieldBuilder
    {
        internal readonly Field field;
        internal FieldBuilder(Field field) { this.field = field; }
    }

    /// <summary>A registered set of named, typed fields; schemas live for the session, found by GUID.</summary>
    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> registry = new Dictionary<Guid, Schema>();
        internal List<Field> fields;

        public Guid GUID { get; internal set; }
        public string SchemaName { get; internal set; }

        public static Schema Lookup(Guid guid) => registry.TryGetValue(guid, out Schema s) ? s : null;
        public Field GetField(string fieldName) => fields.FirstOrDefault(f => f.FieldName == fieldName);
    }

    public class SchemaBuilder
    {
        readonly Schema schema;

        public SchemaBuilder(Guid guid)
        {
            schema = new Schema { GUID = guid, fields = new List<Field>() };
        }

        public SchemaBuilder SetSchemaName(string name)
        {
            schema.SchemaName = name;
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (schema.fields.Any(f => f.FieldName == fieldName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A field of this name exists already.");
            var f = new Field(fieldName, fieldType);
            schema.fields.Add(f);
            return new FieldBuilder(f);
        }

        public Schema Finish()
        {
            if (Schema.registry.ContainsKey(schema.GUID))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID exists already.");
            Schema.registry[schema.GUID] = schema;
            return schema;
        }
    }

    /// <summary>The values of one schema's fields, stored on an element.</summary>
    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName) => Get<T>(Check(fieldName, typeof(T)));
        public T Get<T>(Field field) => values.TryGetValue(field.FieldName, out object v) ? (T)v : default(T);

        public void Set<T>(string fieldName, T value) => Set(Check(fieldName, typeof(T)), value);
        public void Set<T>(Field field, T value) { values[field.FieldName] = value; }

        Field Check(string fieldName, Type type)
        {
            Field f = Schema?.GetField(fieldName);
            if (f == null || f.ValueType != type)
                throw new Autodesk.Revit.Exceptions.ArgumentException("No field " + fieldName + " of type " + type.Name + " in the schema.");
            return f;
        }
    }

    public class ExtensibleStorageFilter : ElementFilter
    {
        readonly Guid guid;
        public ExtensibleStorageFilter(Guid schemaGuid) { guid = schemaGuid; }
        internal override bool Passes(Element e) => e.entities.ContainsKey(guid);
    }
}
