// Stand-in for Swashbuckle.Core 5: serves {apiVersion}/docs (Swagger 2.0 built from the ApiExplorer, with schema and operation filters) and the swagger/ui custom assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Xml.Linq;
using Newtonsoft.Json;
using Swashbuckle.Swagger;
using Swashbuckle.Swagger.Annotations;

namespace Swashbuckle.Swagger
{
    public interface ISchemaFilter
    {
        void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type);
    }

    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public class Schema
    {
        [JsonProperty("$ref")]
        public string @ref;

        public string description;

        public string type;

        public string format;

        public IList<object> @enum;

        public Schema items;

        public IList<string> required;

        public IDictionary<string, Schema> properties;

        public Schema additionalProperties;

        public object example;
    }

    public class Parameter
    {
        public string name;

        public string @in;

        public bool required;

        public string type;

        public string format;

        public Schema items;

        public Schema schema;
    }

    public class Response
    {
        public string description;

        public Schema schema;

        public object examples;
    }

    public class Operation
    {
        public string summary;

        public IList<Parameter> parameters;

        public IDictionary<string, Response> responses;
    }

    public class SchemaRegistry
    {
        internal readonly Dictionary<string, Schema> Definitions = new Dictionary<string, Schema>();
        private readonly IEnumerable<ISchemaFilter> schemaFilters;
        private readonly IDictionary<string, string> xmlComments;

        internal SchemaRegistry(IEnumerable<ISchemaFilter> schemaFilters, IDictionary<string, string> xmlComments)
        {
            this.schemaFilters = schemaFilters;
            this.xmlComments = xmlComments;
        }

        internal Schema GetOrRegister(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                return new Schema { type = "integer", format = "int32", @enum = Enum.GetValues(type).Cast<object>().Select(v => (object)Convert.ToInt64(v)).ToList() };
            }
            // Only string, bool, int and DateTime count as primitives here. Swashbuckle also maps
            // types such as long, double, decimal and Guid, which this stub turns into object
            // definitions.
            Schema primitive = Primitive(type);
            if (primitive != null)
            {
                return primitive;
            }
            Type dictionary = GenericInterface(type, typeof(IDictionary<,>));
            if (dictionary != null)
            {
                return new Schema { type = "object", additionalProperties = GetOrRegister(dictionary.GetGenericArguments()[1]) };
            }
            Type enumerable = GenericInterface(type, typeof(IEnumerable<>));
            if (enumerable != null)
            {
                return new Schema { type = "array", items = GetOrRegister(enumerable.GetGenericArguments()[0]) };
            }
            if (type == typeof(object))
            {
                return new Schema { type = "object" };
            }
            string id = SchemaId(type);
            if (!Definitions.ContainsKey(id))
            {
                var schema = new Schema { type = "object", properties = new Dictionary<string, Schema>() };
                Definitions[id] = schema;
                var required = new List<string>();
                // Uses CLR property names, keeps every public property and ignores StringLength.
                // Swashbuckle instead takes names from the Json.NET contract, skips JsonIgnore
                // properties and writes maxLength from StringLength.
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    Schema propertySchema = GetOrRegister(property.PropertyType);
                    if (propertySchema.@ref == null)
                    {
                        xmlComments.TryGetValue("P:" + property.DeclaringType.FullName.Replace('+', '.') + "." + property.Name, out propertySchema.description);
                    }
                    schema.properties[property.Name] = propertySchema;
                    if (property.GetCustomAttributes(true).Any(a => a.GetType().Name == "RequiredAttribute"))
                    {
                        required.Add(property.Name);
                    }
                }
                schema.required = required.Count > 0 ? required : null;
                foreach (ISchemaFilter filter in schemaFilters)
                {
                    filter.Apply(schema, this, type);
                }
            }
            return new Schema { @ref = "#/definitions/" + id };
        }

        private static string SchemaId(Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }
            return type.Name.Substring(0, type.Name.IndexOf('`')) + "[" + string.Join(",", type.GetGenericArguments().Select(SchemaId)) + "]";
        }

        private static Type GenericInterface(Type type, Type definition)
        {
            return new[] { type }.Concat(type.GetInterfaces()).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == definition);
        }

        private static Schema Primitive(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:
                    return new Schema { type = "string" };
                case TypeCode.Boolean:
                    return new Schema { type = "boolean" };
                case TypeCode.Int32:
                    return new Schema { type = "integer", format = "int32" };
                case TypeCode.DateTime:
                    return new Schema { type = "string", format = "date-time" };
            }
            return null;
        }
    }
}

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        public SwaggerResponseAttribute(HttpStatusCode statusCode, string description = null, Type type = null)
            : this(((int)statusCode).ToString())
        {
            Description = description;
            Type = type;
        }

        public SwaggerResponseAttribute(int statusCode)
            : this(statusCode.ToString())
        {
        }

        public SwaggerResponseAttribute(string statusCode)
        {
            Code = statusCode;
        }

        internal string Code { get; private set; }

        internal Type Type { get; private set; }

        public string Description { get; set; }
    }
}

namespace Swashbuckle.Application
{
    public class VersionInfoBuilder
    {
        internal readonly Dictionary<string, string> Titles = new Dictionary<string, string>();

        public void Version(string version, string title)
        {
            Titles[version] = title;
        }
    }

    public class SwaggerDocsConfig
    {
        internal readonly List<IOperationFilter> OperationFilters = new List<IOperationFilter>();
        internal readonly List<ISchemaFilter> SchemaFilters = new List<ISchemaFilter>();
        internal readonly Dictionary<string, string> XmlComments = new Dictionary<string, string>();
        internal readonly VersionInfoBuilder VersionInfo = new VersionInfoBuilder();
        internal Func<ApiDescription, string, bool> VersionSupportResolver;

        public void OperationFilter<T>() where T : IOperationFilter, new()
        {
            OperationFilters.Add(new T());
        }

        public void SchemaFilter<T>() where T : ISchemaFilter, new()
        {
            SchemaFilters.Add(new T());
        }

        public void MultipleApiVersions(Func<ApiDescription, string, bool> versionSupportResolver, Action<VersionInfoBuilder> configure)
        {
            VersionSupportResolver = versionSupportResolver;
            configure(VersionInfo);
        }

        public void IncludeXmlComments(string filePath)
        {
            string path = filePath.Replace('\\', '/');
            // A missing file is skipped silently here, where Swashbuckle fails when it loads the
            // document. Only summary elements are read, not param, remarks or returns.
            string file = Directory.GetFiles(Path.GetDirectoryName(path)).FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                return;
            }
            foreach (XElement member in XDocument.Load(file).Descendants("member").Where(m => m.Element("summary") != null))
            {
                // Cutting the key at the parenthesis makes overloads share one summary, unlike
                // Swashbuckle, which matches the full member signature.
                XmlComments[((string)member.Attribute("name")).Split('(')[0]] = Regex.Replace(member.Element("summary").Value, @"\s+", " ").Trim();
            }
        }
    }

    public class SwaggerUiConfig
    {
        internal readonly Dictionary<string, Tuple<Assembly, string>> Assets = new Dictionary<string, Tuple<Assembly, string>>();

        public void CustomAsset(string path, Assembly resourceAssembly, string resourceName)
        {
            Assets[path] = Tuple.Create(resourceAssembly, resourceName);
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration httpConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig)
        {
            this.httpConfig = httpConfig;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            var config = new SwaggerUiConfig();
            configure(config);
            // A single-segment route that serves only registered custom assets. Swashbuckle uses a
            // catch-all route and also serves its built-in UI files.
            httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{assetPath}", null, null, new SwaggerUiHandler(config));
        }
    }

    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, string routeTemplate, Action<SwaggerDocsConfig> configure)
        {
            var config = new SwaggerDocsConfig();
            configure(config);
            var constraints = new { apiVersion = string.Join("|", config.VersionInfo.Titles.Keys.Select(Regex.Escape)) };
            httpConfig.Routes.MapHttpRoute("swagger_docs", routeTemplate, null, constraints, new SwaggerDocsHandler(httpConfig, config));
            return new SwaggerEnabledConfiguration(httpConfig);
        }
    }

    internal class SwaggerUiHandler : HttpMessageHandler
    {
        private readonly SwaggerUiConfig config;

        public SwaggerUiHandler(SwaggerUiConfig config)
        {
            this.config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Tuple<Assembly, string> asset;
            if (!config.Assets.TryGetValue((string)request.GetRouteData().Values["assetPath"], out asset))
            {
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            }
            var response = new HttpResponseMessage { Content = new StreamContent(asset.Item1.GetManifestResourceStream(asset.Item2)) };
            // Every asset is sent as HTML here, whereas Swashbuckle picks the media type from the
            // file extension.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html") { CharSet = "utf-8" };
            return Task.FromResult(response);
        }
    }

    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private static readonly Regex pathVariable = new Regex(@"\{([^}:?*]+)[^}]*\}");
        private readonly HttpConfiguration httpConfig;
        private readonly SwaggerDocsConfig config;

        public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            this.httpConfig = httpConfig;
            this.config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string version = (string)request.GetRouteData().Values["apiVersion"];
            string title;
            if (!config.VersionInfo.Titles.TryGetValue(version, out title))
            {
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            }
            var registry = new SchemaRegistry(config.SchemaFilters, config.XmlComments);
            var paths = httpConfig.Services.GetApiExplorer().ApiDescriptions
                .Where(d => config.VersionSupportResolver(d, version))
                .GroupBy(d => "/" + pathVariable.Replace(d.RelativePath.Split('?')[0], "{$1}"))
                .ToDictionary(g => g.Key, g => g.ToDictionary(d => d.HttpMethod.Method.ToLowerInvariant(), d => CreateOperation(d, g.Key, registry)));
            // Emits only swagger, info, paths and definitions. Swashbuckle also writes host,
            // basePath and schemes, and per operation tags, operationId, consumes and produces.
            var document = new { swagger = "2.0", info = new { version, title }, paths, definitions = registry.Definitions };
            string json = JsonConvert.SerializeObject(document, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        private Operation CreateOperation(ApiDescription apiDescription, string path, SchemaRegistry registry)
        {
            var parameters = new List<Parameter>();
            foreach (ApiParameterDescription description in apiDescription.ParameterDescriptions)
            {
                Type type = description.ParameterDescriptor.ParameterType;
                Schema schema = registry.GetOrRegister(type);
                if (description.Source == ApiParameterSource.FromBody)
                {
                    parameters.Add(new Parameter { name = description.Name, @in = "body", required = true, schema = schema });
                }
                else if (path.IndexOf("{" + description.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    parameters.Add(NonBodyParameter(description.Name, "path", true, schema));
                }
                else if (schema.@ref != null)
                {
                    parameters.AddRange(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite)
                        .Select(p => NonBodyParameter(p.Name, "query", false, registry.GetOrRegister(p.PropertyType))));
                }
                else
                {
                    parameters.Add(NonBodyParameter(description.Name, "query", !description.ParameterDescriptor.IsOptional, schema));
                }
            }
            Type responseType = apiDescription.ResponseDescription.ResponseType ?? apiDescription.ResponseDescription.DeclaredType;
            var operation = new Operation
            {
                parameters = parameters,
                responses = new Dictionary<string, Response>
                {
                    { "200", new Response { description = "OK", schema = typeof(IHttpActionResult).IsAssignableFrom(responseType) ? null : registry.GetOrRegister(responseType) } }
                }
            };
            MethodInfo method = ((ReflectedHttpActionDescriptor)apiDescription.ActionDescriptor).MethodInfo;
            config.XmlComments.TryGetValue("M:" + method.DeclaringType.FullName + "." + method.Name, out operation.summary);
            foreach (SwaggerResponseAttribute attribute in apiDescription.ActionDescriptor.GetCustomAttributes<SwaggerResponseAttribute>())
            {
                operation.responses[attribute.Code] = new Response { description = attribute.Description, schema = attribute.Type != null ? registry.GetOrRegister(attribute.Type) : null };
            }
            foreach (IOperationFilter filter in config.OperationFilters)
            {
                filter.Apply(operation, registry, apiDescription);
            }
            return operation;
        }

        private static Parameter NonBodyParameter(string name, string location, bool required, Schema schema)
        {
            // Enum values are not copied onto query and path parameters, unlike Swashbuckle.
            return new Parameter { name = name, @in = location, required = required, type = schema.type, format = schema.format, items = schema.items };
        }
    }
}
