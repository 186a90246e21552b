/*
 * Removes from a generated Swagger model schema each public property marked with
 * SwaggerIgnoreAttribute, so that property is left out of the documentation. SwaggerConfig
 * registers this class as a schema filter.
 */
using ELLERIXChat.SqlWrapper;
using Swashbuckle.Swagger;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Http.Description;

namespace GarroNor
{
    public class SwaggerIgnoreFilter : ISchemaFilter
    {
        public void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type)
        {
            // Schemas without properties, such as primitives, are left unchanged.
            if (schema == null || schema.properties == null || type == null)
            {
                return;
            }
            // The attribute is looked up with inherit false, and schema keys are matched by the
            // CLR property name.
            IEnumerable<System.Reflection.PropertyInfo> ignoredProperties = type.GetProperties()
                .Where(t => t.GetCustomAttributes(typeof(SwaggerIgnoreAttribute), false).Count() > 0);

            foreach (var ignoredProperty in ignoredProperties)
            {
                if (schema.properties.ContainsKey(ignoredProperty.Name))
                {
                    schema.properties.Remove(ignoredProperty.Name);
                }
            }
        }
    }
}
