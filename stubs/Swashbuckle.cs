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

    public class Info
    {
        public string version;

        public string title;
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

        public string description;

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
        public IList<string> tags;

        public string summary;

        public string operationId;

        public IList<string> consumes;

        public IList<string> produces;

        public IList<Parameter> parameters;

        public IDictionary<string, Response> responses;

        public bool deprecated;
    }

    public class SwaggerDocument
    {
        public string swagger = "2.0";

        public Info info;

        public string host;

        public string basePath;

        public IList<string> schemes;

        public IDictionary<string, IDictionary<string, Operation>> paths;

        public IDictionary<string, Schema> definitions;
    }

    public class SchemaRegistry
    {
        private readonly IEnumerable<ISchemaFilter> schemaFilters;
        private readonly IDictionary<string, string> xmlComments;
        private readonly Dictionary<Type, string> ids = new Dictionary<Type, string>();

        internal SchemaRegistry(IEnumerable<ISchemaFilter> schemaFilters, IDictionary<string, string> xmlComments)
        {
            this.schemaFilters = schemaFilters;
            this.xmlComments = xmlComments;
            Definitions = new Dictionary<string, Schema>();
        }

        internal IDictionary<string, Schema> Definitions { get; private set; }

        internal Schema GetOrRegister(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            Schema primitive = Primitive(type);
            if (primitive != null)
            {
                return primitive;
            }
            if (type.IsEnum)
            {
                return new Schema { type = "integer", format = "int32", @enum = Enum.GetValues(type).Cast<object>().Select(v => (object)Convert.ToInt64(v)).ToList() };
            }
            Type dictionary = GenericInterface(type, typeof(IDictionary<,>));
            if (dictionary != null)
            {
                return new Schema { type = "object", additionalProperties = GetOrRegister(dictionary.GetGenericArguments()[1]) };
            }
            if (type.IsArray)
            {
                return new Schema { type = "array", items = GetOrRegister(type.GetElementType()) };
            }
            Type enumerable = GenericInterface(type, typeof(IEnumerable<>));
            if (enumerable != null)
            {
                return new Schema { type = "array", items = GetOrRegister(enumerable.GetGenericArguments()[0]) };
            }
            if (type == typeof(object) || typeof(System.Collections.IEnumerable).IsAssignableFrom(type) || type.Namespace == "Newtonsoft.Json.Linq")
            {
                return new Schema { type = "object" };
            }
            string id;
            if (!ids.TryGetValue(type, out id))
            {
                id = SchemaId(type);
                if (Definitions.ContainsKey(id))
                {
                    id = type.FullName.Replace('+', '.');
                }
                ids[type] = id;
                var schema = new Schema { type = "object", properties = new Dictionary<string, Schema>() };
                Definitions[id] = schema;
                Comment(schema, "T:" + type.FullName.Replace('+', '.'));
                var required = new List<string>();
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
                {
                    Schema propertySchema = GetOrRegister(property.PropertyType);
                    Comment(propertySchema, "P:" + property.DeclaringType.FullName.Replace('+', '.') + "." + property.Name);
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

        private void Comment(Schema schema, string member)
        {
            string text;
            if (schema.@ref == null && xmlComments.TryGetValue(member, out text))
            {
                schema.description = text;
            }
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

        internal static Schema Primitive(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String:
                case TypeCode.Char:
                    return new Schema { type = "string" };
                case TypeCode.Boolean:
                    return new Schema { type = "boolean" };
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    return type.IsEnum ? null : new Schema { type = "integer", format = "int32" };
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return type.IsEnum ? null : new Schema { type = "integer", format = "int64" };
                case TypeCode.Single:
                    return new Schema { type = "number", format = "float" };
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return new Schema { type = "number", format = "double" };
                case TypeCode.DateTime:
                    return new Schema { type = "string", format = "date-time" };
            }
            if (type == typeof(DateTimeOffset))
            {
                return new Schema { type = "string", format = "date-time" };
            }
            if (type == typeof(Guid))
            {
                return new Schema { type = "string", format = "uuid" };
            }
            if (type == typeof(TimeSpan))
            {
                return new Schema { type = "string" };
            }
            if (type == typeof(byte[]))
            {
                return new Schema { type = "string", format = "byte" };
            }
            return null;
        }
    }
}

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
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
        internal readonly Dictionary<string, Info> Versions = new Dictionary<string, Info>();

        public Info Version(string version, string title)
        {
            var info = new Info { version = version, title = title };
            Versions[version] = info;
            return info;
        }
    }

    public class SwaggerDocsConfig
    {
        internal readonly List<IOperationFilter> OperationFilters = new List<IOperationFilter>();
        internal readonly List<ISchemaFilter> SchemaFilters = new List<ISchemaFilter>();
        internal readonly List<string> XmlCommentPaths = new List<string>();
        internal readonly VersionInfoBuilder VersionInfo = new VersionInfoBuilder();
        internal Func<ApiDescription, string, bool> VersionSupportResolver = (d, v) => true;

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
            XmlCommentPaths.Add(filePath);
        }
    }

    public class SwaggerUiConfig
    {
        internal readonly Dictionary<string, Tuple<Assembly, string>> Assets = new Dictionary<string, Tuple<Assembly, string>>(StringComparer.OrdinalIgnoreCase);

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
            if (configure != null)
            {
                configure(config);
            }
            httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{*assetPath}", null, null, new SwaggerUiHandler(config));
        }
    }

    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, string routeTemplate, Action<SwaggerDocsConfig> configure)
        {
            var config = new SwaggerDocsConfig();
            if (configure != null)
            {
                configure(config);
            }
            object constraints = config.VersionInfo.Versions.Count > 0
                ? new { apiVersion = string.Join("|", config.VersionInfo.Versions.Keys.Select(Regex.Escape)) }
                : null;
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
            object assetPath;
            request.GetRouteData().Values.TryGetValue("assetPath", out assetPath);
            Tuple<Assembly, string> asset;
            Stream stream = null;
            if (assetPath != null && config.Assets.TryGetValue(assetPath.ToString(), out asset))
            {
                stream = asset.Item1.GetManifestResourceStream(asset.Item2);
            }
            if (stream == null)
            {
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(stream) };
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
            string apiVersion = request.GetRouteData().Values["apiVersion"].ToString();
            Info info;
            if (!config.VersionInfo.Versions.TryGetValue(apiVersion, out info))
            {
                return Task.FromResult(request.CreateErrorResponse(HttpStatusCode.NotFound, "Unknown API version"));
            }
            SwaggerDocument document = GetSwagger(request, info);
            var json = JsonConvert.SerializeObject(document, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        private SwaggerDocument GetSwagger(HttpRequestMessage request, Info info)
        {
            IDictionary<string, string> xmlComments = ReadXmlComments();
            var registry = new SchemaRegistry(config.SchemaFilters, xmlComments);
            var paths = new SortedDictionary<string, IDictionary<string, Operation>>(StringComparer.Ordinal);
            foreach (ApiDescription apiDescription in httpConfig.Services.GetApiExplorer().ApiDescriptions.Where(d => config.VersionSupportResolver(d, info.version)))
            {
                string path = "/" + apiDescription.RelativePath.Split('?')[0];
                path = pathVariable.Replace(path, "{$1}");
                IDictionary<string, Operation> pathItem;
                if (!paths.TryGetValue(path, out pathItem))
                {
                    pathItem = new Dictionary<string, Operation>();
                    paths[path] = pathItem;
                }
                string method = apiDescription.HttpMethod.Method.ToLowerInvariant();
                if (!pathItem.ContainsKey(method))
                {
                    pathItem[method] = CreateOperation(apiDescription, path, registry, xmlComments);
                }
            }
            return new SwaggerDocument
            {
                info = info,
                host = request.RequestUri.Authority,
                basePath = "/",
                schemes = new[] { request.RequestUri.Scheme },
                paths = paths,
                definitions = registry.Definitions.Count > 0 ? registry.Definitions : null
            };
        }

        private Operation CreateOperation(ApiDescription apiDescription, string path, SchemaRegistry registry, IDictionary<string, string> xmlComments)
        {
            HttpActionDescriptor action = apiDescription.ActionDescriptor;
            var parameters = new List<Parameter>();
            foreach (ApiParameterDescription description in apiDescription.ParameterDescriptions)
            {
                Type type = description.ParameterDescriptor != null ? description.ParameterDescriptor.ParameterType : typeof(string);
                if (description.Source == ApiParameterSource.FromBody)
                {
                    parameters.Add(new Parameter { name = description.Name, @in = "body", required = true, schema = registry.GetOrRegister(type), description = description.Documentation });
                    continue;
                }
                bool inPath = path.IndexOf("{" + description.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0;
                Schema schema = registry.GetOrRegister(type);
                if (schema.@ref != null && !inPath)
                {
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
                    {
                        Schema propertySchema = registry.GetOrRegister(property.PropertyType);
                        parameters.Add(new Parameter
                        {
                            name = string.IsNullOrEmpty(description.Name) ? property.Name : description.Name + "." + property.Name,
                            @in = "query",
                            type = propertySchema.@ref != null ? "string" : propertySchema.type,
                            format = propertySchema.format,
                            items = propertySchema.items
                        });
                    }
                    continue;
                }
                var parameter = new Parameter
                {
                    name = description.Name,
                    @in = inPath ? "path" : "query",
                    required = inPath || (description.ParameterDescriptor != null && !description.ParameterDescriptor.IsOptional),
                    description = description.Documentation,
                    type = schema.@ref != null ? "string" : schema.type,
                    format = schema.format,
                    items = schema.items
                };
                parameters.Add(parameter);
            }
            var operation = new Operation
            {
                tags = new[] { action.ControllerDescriptor.ControllerName },
                operationId = action.ControllerDescriptor.ControllerName + "_" + action.ActionName,
                consumes = parameters.Any(p => p.@in == "body") ? new[] { "application/json", "text/json", "application/x-www-form-urlencoded" } : new string[0],
                produces = new[] { "application/json", "text/json" },
                parameters = parameters.Count > 0 ? parameters : null,
                responses = new Dictionary<string, Response>(),
                deprecated = action.GetCustomAttributes<ObsoleteAttribute>().Any()
            };
            var method = action as ReflectedHttpActionDescriptor;
            string summary;
            if (method != null && (summary = xmlComments.FirstOrDefault(c => c.Key == "M:" + method.MethodInfo.DeclaringType.FullName.Replace('+', '.') + "." + method.MethodInfo.Name
                || c.Key.StartsWith("M:" + method.MethodInfo.DeclaringType.FullName.Replace('+', '.') + "." + method.MethodInfo.Name + "(", StringComparison.Ordinal)).Value) != null)
            {
                operation.summary = summary;
            }

            Type responseType = apiDescription.ResponseDescription.ResponseType ?? apiDescription.ResponseDescription.DeclaredType;
            if (responseType == null || responseType == typeof(void))
            {
                operation.responses["204"] = new Response { description = "No Content" };
            }
            else
            {
                bool message = typeof(HttpResponseMessage).IsAssignableFrom(responseType) || typeof(IHttpActionResult).IsAssignableFrom(responseType);
                operation.responses["200"] = new Response { description = "OK", schema = message ? null : registry.GetOrRegister(responseType) };
            }
            IEnumerable<SwaggerResponseAttribute> attributes = action.ControllerDescriptor.GetCustomAttributes<SwaggerResponseAttribute>()
                .Concat(action.GetCustomAttributes<SwaggerResponseAttribute>());
            foreach (SwaggerResponseAttribute attribute in attributes)
            {
                operation.responses[attribute.Code] = new Response
                {
                    description = attribute.Description ?? Enum.GetName(typeof(HttpStatusCode), int.TryParse(attribute.Code, out var code) ? code : 0),
                    schema = attribute.Type != null ? registry.GetOrRegister(attribute.Type) : null
                };
            }
            foreach (IOperationFilter filter in config.OperationFilters)
            {
                filter.Apply(operation, registry, apiDescription);
            }
            return operation;
        }

        private IDictionary<string, string> ReadXmlComments()
        {
            var comments = new Dictionary<string, string>();
            foreach (string configured in config.XmlCommentPaths)
            {
                string filePath = configured.Replace('\\', Path.DirectorySeparatorChar);
                string folder = Path.GetDirectoryName(filePath);
                if (!File.Exists(filePath) && Directory.Exists(folder))
                {
                    filePath = Directory.GetFiles(folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase));
                }
                if (filePath == null || !File.Exists(filePath))
                {
                    continue;
                }
                foreach (XElement member in XDocument.Load(filePath).Descendants("member"))
                {
                    XElement summary = member.Element("summary");
                    string name = (string)member.Attribute("name");
                    if (summary != null && name != null)
                    {
                        comments[name] = Regex.Replace(summary.Value, @"\s+", " ").Trim();
                    }
                }
            }
            return comments;
        }
    }
}
