// Stand-in for the web server library's ASP-style template generator (see HttpServer.cs).
// Text is written as is, <%= expression %> is written out and <% statements %> run; each render
// argument is a variable of its name. The template is compiled to C# at run time (CodeDom).
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;
using HttpServer.MVC.Rendering;

namespace HttpServer.MVC.Rendering.Tiny
{
    public class TinyGenerator : ITemplateGenerator
    {
        private readonly Dictionary<string, MethodInfo> _compiled = new Dictionary<string, MethodInfo>();

        public string Render(string template, string templateName, IList<Type> types, IDictionary<string, object> arguments)
        {
            var source = ToSource(template, types, arguments);
            MethodInfo render;
            lock (_compiled)
            {
                if (!_compiled.TryGetValue(source, out render))
                    _compiled[source] = render = Compile(source, templateName);
            }
            try
            {
                return (string)render.Invoke(null, new object[] { arguments });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// The C# name of the nearest public type of a value, so the variable can be declared
        /// with it.
        /// </summary>
        private static string TypeName(Type type)
        {
            var visible = type;
            while (visible != null && !visible.IsVisible)
                visible = visible.BaseType;
            if (visible == null || (visible == typeof(object) && type != typeof(object)))
            {
                visible = type.GetInterfaces().FirstOrDefault(i => i.IsVisible && i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                          ?? typeof(object);
            }
            if (!visible.IsGenericType)
                return "global::" + visible.FullName.Replace('+', '.');
            var name = visible.GetGenericTypeDefinition().FullName;
            name = name.Substring(0, name.IndexOf('`')).Replace('+', '.');
            return "global::" + name + "<" + string.Join(", ", visible.GetGenericArguments().Select(TypeName)) + ">";
        }

        private static string ToSource(string template, IList<Type> types, IDictionary<string, object> arguments)
        {
            var sb = new StringBuilder();
            sb.AppendLine("using System; using System.Collections.Generic; using System.Linq;");
            foreach (var type in types)
                sb.AppendLine("using static " + TypeName(type) + ";");
            sb.AppendLine("public static class TinyTemplate { public static string Render(IDictionary<string, object> __args) {");
            sb.AppendLine("var __sb = new System.Text.StringBuilder();");
            foreach (var argument in arguments)
            {
                var typeName = argument.Value == null ? "object" : TypeName(argument.Value.GetType());
                sb.AppendFormat("{0} {1} = ({0})__args[\"{1}\"];\n", typeName, argument.Key);
            }
            int at = 0;
            while (at < template.Length)
            {
                int start = template.IndexOf("<%", at, StringComparison.Ordinal);
                int textEnd = start < 0 ? template.Length : start;
                if (textEnd > at)
                    sb.AppendFormat("__sb.Append(@\"{0}\");\n", template.Substring(at, textEnd - at).Replace("\"", "\"\""));
                if (start < 0)
                    break;
                int end = template.IndexOf("%>", start, StringComparison.Ordinal);
                if (end < 0)
                    throw new FormatException("Missing %> in template");
                var code = template.Substring(start + 2, end - start - 2);
                if (code.StartsWith("="))
                    sb.AppendFormat("__sb.Append({0});\n", code.Substring(1));
                else
                    sb.AppendLine(code);
                at = end + 2;
            }
            sb.AppendLine("return __sb.ToString(); } }");
            return sb.ToString();
        }

        private static MethodInfo Compile(string source, string templateName)
        {
            var parameters = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
            var seen = new HashSet<string>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location) || assembly.GetName().Name == "mscorlib")
                    continue;
                if (seen.Add(assembly.GetName().Name))
                    parameters.ReferencedAssemblies.Add(assembly.Location);
            }
            using (var provider = new CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromSource(parameters, source);
                if (results.Errors.HasErrors)
                {
                    var errors = string.Join("\n", results.Errors.Cast<CompilerError>().Select(e => e.Line + ": " + e.ErrorText));
                    throw new InvalidOperationException("Template " + templateName + " does not compile:\n" + errors);
                }
                return results.CompiledAssembly.GetType("TinyTemplate").GetMethod("Render");
            }
        }
    }
}
