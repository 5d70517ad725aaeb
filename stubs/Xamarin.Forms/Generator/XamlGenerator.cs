// Stand-in for the Xamarin.Forms XAML build step: gives each x:Class its x:Name fields and an InitializeComponent that loads its XAML.
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace Xamarin.Forms.Generator
{
    [Generator]
    public class XamlGenerator : IIncrementalGenerator
    {
        const string X = "http://schemas.microsoft.com/winfx/2009/xaml";

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider.Where(f => f.Path.EndsWith(".xaml")).Select((f, _) => f.GetText()?.ToString());
            context.RegisterSourceOutput(files, (output, xaml) =>
            {
                var root = XElement.Parse(xaml);
                var type = (string)root.Attribute(XName.Get("Class", X));
                if (type == null)
                    return;
                var dot = type.LastIndexOf('.');
                var names = root.DescendantsAndSelf().Where(e => e.Attribute(XName.Get("Name", X)) != null)
                    .Select(e => (Name: e.Attribute(XName.Get("Name", X)).Value, Type: "global::" + TypeName(e.Name))).ToList();
                var code = new StringBuilder();
                code.AppendLine($"namespace {type.Substring(0, dot)}\n{{\n    partial class {type.Substring(dot + 1)}\n    {{");
                foreach (var n in names)
                    code.AppendLine($"        private {n.Type} {n.Name};");
                code.AppendLine("        private void InitializeComponent()\n        {");
                // The XAML text is embedded in the generated method and parsed at run time,
                // whereas Xamarin.Forms loads the .xaml from an embedded resource or has XamlC
                // compile it at build time.
                code.AppendLine($"            global::Xamarin.Forms.Xaml.XamlLoader.Load(this, @\"{xaml.Replace("\"", "\"\"")}\");");
                foreach (var n in names)
                    code.AppendLine($"            {n.Name} = this.FindByName<{n.Type}>(\"{n.Name}\");");
                code.AppendLine("        }\n    }\n}");
                output.AddSource(type + ".g.cs", code.ToString());
            });
        }

        static string TypeName(XName name)
        {
            var ns = name.NamespaceName;
            return (ns.StartsWith("clr-namespace:") ? ns.Substring(14).Split(';')[0] : "Xamarin.Forms") + "." + name.LocalName;
        }
    }
}
