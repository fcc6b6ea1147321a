// Stand-in for the web server library's ASP-style template generator (see HttpServer.cs).
using System;
using System.Collections.Generic;
using HttpServer.MVC.Rendering;

namespace HttpServer.MVC.Rendering.Tiny
{
    public class TinyGenerator : ITemplateGenerator
    {
        public string Render(string template, string templateName, IList<Type> types, IDictionary<string, object> arguments)
        {
            throw new NotImplementedException();
        }
    }
}
