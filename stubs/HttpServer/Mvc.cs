// Stand-in for the web server library's MVC part: controllers, the controller module and the
// template manager with its loaders (see HttpServer.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HttpServer.HttpModules;
using HttpServer.MVC.Controllers;
using HttpServer.MVC.Rendering;
using HttpServer.Sessions;

namespace HttpServer.MVC.Controllers
{
    /// <summary>
    /// A controller's public methods are its actions; the module works on a Clone per request.
    /// </summary>
    public abstract class RequestController : ICloneable
    {
        protected RequestController()
        {
        }

        protected RequestController(RequestController controller)
        {
            DefaultMethod = controller.DefaultMethod;
        }

        public IHttpRequest Request { get; internal set; }
        public IHttpResponse Response { get; internal set; }
        public string Id { get; internal set; }
        public string DefaultMethod { get; set; }

        /// <summary>
        /// Lower-case class name without "Controller", e.g. "admin".
        /// </summary>
        public string ControllerName
        {
            get
            {
                var name = GetType().Name;
                if (name.EndsWith("Controller"))
                    name = name.Substring(0, name.Length - "Controller".Length);
                return name.ToLowerInvariant();
            }
        }

        public string MethodName { get; internal set; }

        public abstract object Clone();
    }

    /// <summary>
    /// Renders the view "controller/method" of the running action through the template manager.
    /// </summary>
    public abstract class ViewController : RequestController
    {
        private readonly TemplateManager _templateManager;

        protected ViewController(TemplateManager manager)
        {
            _templateManager = manager;
        }

        protected ViewController(ViewController controller) : base(controller)
        {
            _templateManager = controller._templateManager;
        }

        public string Title { get; set; }

        /// <summary>
        /// Arguments come in pairs: a variable name, then its value.
        /// </summary>
        protected string Render(params object[] args)
        {
            var all = new List<object>(args) { "Title", Title };
            return _templateManager.Render(ControllerName + "/" + MethodName.ToLowerInvariant(), all.ToArray());
        }
    }
}

namespace HttpServer.MVC
{
    /// <summary>
    /// Routes "/name/method/id" to the controller named name + "Controller".
    /// </summary>
    public class ControllerModule : HttpModule
    {
        private readonly Dictionary<string, RequestController> _controllers = new Dictionary<string, RequestController>(StringComparer.OrdinalIgnoreCase);

        public void Add(RequestController controller)
        {
            _controllers[controller.ControllerName] = controller;
        }

        public override bool Process(IHttpRequest request, IHttpResponse response, IHttpSession session)
        {
            var parts = request.UriPath.Trim('/').Split('/');
            RequestController prototype;
            if (parts[0].Length == 0 || !_controllers.TryGetValue(parts[0], out prototype))
                return false;

            var controller = (RequestController)prototype.Clone();
            Func<string, MethodInfo> find = name => name == null ? null : controller.GetType().GetMethod(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase, null, Type.EmptyTypes, null);
            var method = find(parts.Length > 1 && parts[1].Length > 0 ? parts[1] : controller.DefaultMethod);
            if (method == null)
            {
                // No action of that name: the default action runs with the rest as its id.
                method = find(controller.DefaultMethod);
                if (method == null)
                    return false;
                if (parts.Length > 1)
                    parts = new[] { parts[0], method.Name, parts[1] };
            }

            controller.Request = request;
            controller.Response = response;
            controller.Id = parts.Length > 2 ? string.Join("/", parts, 2, parts.Length - 2) : null;
            controller.MethodName = method.Name;

            object result;
            try
            {
                result = method.Invoke(controller, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            var bytes = response.Encoding.GetBytes(Convert.ToString(result) ?? "");
            response.Body.Write(bytes, 0, bytes.Length);
            return true;
        }
    }
}

namespace HttpServer.MVC.Rendering
{
    public interface ITemplateLoader
    {
        /// <summary>
        /// Returns the template text for a path such as "admin/main.asp", or null.
        /// </summary>
        string Load(string path);
    }

    public interface ITemplateGenerator
    {
        string Render(string template, string templateName, IList<Type> types, IDictionary<string, object> arguments);
    }

    /// <summary>
    /// Loads templates from an assembly's embedded resources: "ns.admin.main.asp" is
    /// "admin/main.asp".
    /// </summary>
    public class ResourceTemplateLoader : ITemplateLoader
    {
        private readonly Dictionary<string, Tuple<Assembly, string>> _templates = new Dictionary<string, Tuple<Assembly, string>>(StringComparer.OrdinalIgnoreCase);

        public void LoadTemplates(string prefix, Assembly assembly, string resourceNamespace)
        {
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(resourceNamespace + "."))
                    continue;
                var parts = name.Substring(resourceNamespace.Length + 1).Split('.');
                if (parts.Length < 2)
                    continue;
                var path = string.Join("/", parts, 0, parts.Length - 1) + "." + parts[parts.Length - 1];
                _templates[prefix.Trim('/') + (prefix.Trim('/').Length > 0 ? "/" : "") + path] = Tuple.Create(assembly, name);
            }
        }

        public string Load(string path)
        {
            Tuple<Assembly, string> source;
            if (!_templates.TryGetValue(path.TrimStart('/'), out source))
                return null;
            using (var reader = new StreamReader(source.Item1.GetManifestResourceStream(source.Item2), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Finds a view through its loaders and renders it with the generator of its extension.
    /// </summary>
    public class TemplateManager
    {
        private readonly ITemplateLoader[] _loaders;
        private readonly List<Type> _types = new List<Type>();
        private readonly Dictionary<string, ITemplateGenerator> _generators = new Dictionary<string, ITemplateGenerator>(StringComparer.OrdinalIgnoreCase);

        public TemplateManager(params ITemplateLoader[] loaders)
        {
            _loaders = loaders;
        }

        /// <summary>
        /// Makes a type's static members usable in the templates.
        /// </summary>
        public void AddType(Type type)
        {
            _types.Add(type);
        }

        public void Add(string extension, ITemplateGenerator generator)
        {
            _generators[extension] = generator;
        }

        public string Render(string name, params object[] args)
        {
            if (args.Length % 2 != 0)
                throw new ArgumentException("Arguments must be name and value pairs");
            var arguments = new Dictionary<string, object>();
            for (int i = 0; i < args.Length; i += 2)
                arguments[(string)args[i]] = args[i + 1];

            foreach (var generator in _generators)
                foreach (var loader in _loaders)
                {
                    var path = name + "." + generator.Key;
                    var text = loader.Load(path);
                    if (text != null)
                        return generator.Value.Render(text, path, _types, arguments);
                }
            throw new FileNotFoundException("Template not found: " + name);
        }
    }
}

namespace HttpServer.Helpers
{
    /// <summary>
    /// Helpers for templates; the project only hands the type to TemplateManager.AddType.
    /// </summary>
    public static class WebHelper
    {
    }
}
