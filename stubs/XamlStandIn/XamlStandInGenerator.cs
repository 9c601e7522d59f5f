// Stand-in for the WinUI XAML compiler's first pass, used only where that compiler cannot run (off Windows).
// For each .xaml AdditionalFile with x:Class it emits what the compiler's .g.i.cs gives the C#: the partial
// class with one field per x:Name outside templates, InitializeComponent(), Bindings where the markup uses
// x:Bind, and for App.xaml the program's Main.
// Bindings.Update() is empty because x:Bind cannot be evaluated without the compiler: the compiler turns each
// {x:Bind} into generated code hooked to its elements through connection ids written into the compiled
// markup, and the runtime XAML parser that loads plain markup does not know x:Bind at all.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace XamlStandIn;

[Generator(LanguageNames.CSharp)]
public sealed class XamlStandInGenerator : IIncrementalGenerator
{
    private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    // The default namespace spans more; Data is added for CollectionViewSource, which the app names.
    private static readonly string[] DefaultNamespaces =
    {
        "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives", "Microsoft.UI.Xaml.Shapes",
        "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Media.Animation", "Microsoft.UI.Xaml.Media.Imaging",
        "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Data",
    };

    private static readonly DiagnosticDescriptor TypeNotFound = new(
        "XSI001", "XAML element type not found",
        "Type of element '{0}' (x:Name '{1}') not found; its field is typed FrameworkElement",
        "XamlStandIn", DiagnosticSeverity.Warning, isEnabledByDefault: true);

    private static readonly DiagnosticDescriptor BadMarkup = new(
        "XSI002", "XAML file not readable", "{0}: {1}",
        "XamlStandIn", DiagnosticSeverity.Warning, isEnabledByDefault: true);

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var files = context.AdditionalTextsProvider
            .Where(f => f.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
            .Combine(context.AnalyzerConfigOptionsProvider)
            .Select((p, ct) => (p.Left.Path, Text: p.Left.GetText(ct)?.ToString() ?? "", Uri: AppUri(p.Left, p.Right)))
            .Combine(context.CompilationProvider);
        context.RegisterSourceOutput(files, (spc, p) => Emit(spc, p.Left.Path, p.Left.Text, p.Left.Uri, p.Right));
    }

    // The compiler names the markup by its path in the package: the item's Link, else its path under the project.
    private static string AppUri(AdditionalText file, AnalyzerConfigOptionsProvider options)
    {
        var path = file.Path.Replace('\\', '/');
        if (!options.GetOptions(file).TryGetValue("build_metadata.AdditionalFiles.Link", out var rel) || rel.Length == 0)
        {
            options.GlobalOptions.TryGetValue("build_property.ProjectDir", out var dir);
            dir = (dir ?? "").Replace('\\', '/').TrimEnd('/') + "/";
            rel = dir.Length > 1 && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                ? path.Substring(dir.Length) : path.Substring(path.LastIndexOf('/') + 1);
        }
        return "ms-appx:///" + rel.Replace('\\', '/').TrimStart('/');
    }

    private static void Emit(SourceProductionContext spc, string path, string text, string uri, Compilation compilation)
    {
        XElement root;
        try { root = XElement.Parse(text, LoadOptions.SetLineInfo); }
        catch (XmlException e)
        {
            spc.ReportDiagnostic(Diagnostic.Create(BadMarkup, Location.None, path, e.Message));
            return;
        }
        var cls = (string?)root.Attribute(XName.Get("Class", Xaml));
        if (string.IsNullOrEmpty(cls)) return;
        var dot = cls!.LastIndexOf('.');
        var ns = dot < 0 ? null : cls.Substring(0, dot);
        var name = cls.Substring(dot + 1);

        var rootType = Resolve(root.Name, compilation);
        var own = compilation.GetTypeByMetadataName(cls);
        var bind = new Regex(@"^\s*\{\s*" + Regex.Escape(root.GetPrefixOfNamespace(Xaml) ?? "x") + @":Bind[\s,}]");
        var fields = new List<(string Name, string Type, string Modifier)>();
        var usesBind = false;

        void Walk(XElement e, bool isRoot)
        {
            if (!e.Name.LocalName.Contains('.'))
            {
                var type = Resolve(e.Name, compilation);
                if (IsTemplate(type, e.Name.LocalName)) return;
                usesBind |= e.Attributes().Any(a => bind.IsMatch(a.Value));
                var fieldName = (string?)e.Attribute(XName.Get("Name", Xaml)) ?? RuntimeName(e, type);
                if (!isRoot && fieldName != null && fields.All(f => f.Name != fieldName))
                {
                    if (type == null)
                    {
                        var li = (IXmlLineInfo)e;
                        var pos = new LinePosition(Math.Max(li.LineNumber - 1, 0), Math.Max(li.LinePosition - 1, 0));
                        spc.ReportDiagnostic(Diagnostic.Create(TypeNotFound,
                            Location.Create(path, default, new LinePositionSpan(pos, pos)), e.Name.LocalName, fieldName));
                    }
                    var modifier = ((string?)e.Attribute(XName.Get("FieldModifier", Xaml)))?.ToLowerInvariant();
                    fields.Add((fieldName, type?.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)
                        ?? "global::Microsoft.UI.Xaml.FrameworkElement",
                        modifier == null ? "private" : modifier == "notpublic" ? "internal" : modifier));
                }
            }
            foreach (var child in e.Elements()) Walk(child, false);
        }
        Walk(root, true);

        var isApp = DerivesFrom(rootType, "Microsoft.UI.Xaml.Application");
        var scope = DerivesFrom(rootType, "Microsoft.UI.Xaml.FrameworkElement") ? "this"
            : DerivesFrom(rootType, "Microsoft.UI.Xaml.Window") ? "(global::Microsoft.UI.Xaml.FrameworkElement)Content"
            : null;
        var baseType = own == null || own.BaseType?.SpecialType == SpecialType.System_Object
            ? " : " + (rootType?.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) ?? "global::Microsoft.UI.Xaml.FrameworkElement")
            : "";

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated/> XamlStandIn (stand-in for the WinUI XAML compiler) from " + path.Replace('\\', '/'));
        sb.AppendLine("#nullable disable");
        if (ns != null) sb.AppendLine("namespace " + ns).AppendLine("{");
        sb.AppendLine($"    partial class {name}{baseType}").AppendLine("    {");
        foreach (var f in fields) sb.AppendLine($"        {f.Modifier} {f.Type} {f.Name};");
        if (own == null || own.GetMembers("InitializeComponent").IsEmpty)
        {
            sb.AppendLine("        private bool _contentLoaded;");
            sb.AppendLine("        public void InitializeComponent()").AppendLine("        {");
            sb.AppendLine("            if (_contentLoaded) return;");
            sb.AppendLine("            _contentLoaded = true;");
            sb.AppendLine($"            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri(\"{uri}\"));");
            if (scope != null && fields.Count > 0)
            {
                sb.AppendLine($"            var __scope = {scope};");
                foreach (var f in fields) sb.AppendLine($"            {f.Name} = ({f.Type})__scope.FindName(\"{f.Name}\");");
            }
            sb.AppendLine("        }");
        }
        if (usesBind && (own == null || own.GetMembers("Bindings").IsEmpty))
        {
            sb.AppendLine("        private readonly XamlBindings Bindings = new XamlBindings();");
            sb.AppendLine("        private sealed class XamlBindings { public void Update() { } }");
        }
        sb.AppendLine("    }");
        if (isApp && !compilation.GetSymbolsWithName("Main", SymbolFilter.Member).OfType<IMethodSymbol>().Any(m => m.IsStatic))
        {
            sb.AppendLine("#if !DISABLE_XAML_GENERATED_MAIN");
            sb.AppendLine("    public static class Program").AppendLine("    {");
            sb.AppendLine("        [global::System.STAThread]");
            sb.AppendLine("        static void Main(string[] args)").AppendLine("        {");
            sb.AppendLine("            global::WinRT.ComWrappersSupport.InitializeComWrappers();");
            sb.AppendLine("            global::Microsoft.UI.Xaml.Application.Start((p) =>").AppendLine("            {");
            sb.AppendLine("                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());");
            sb.AppendLine("                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);");
            sb.AppendLine($"                new global::{cls}();");
            sb.AppendLine("            });").AppendLine("        }").AppendLine("    }");
            sb.AppendLine("#endif");
        }
        if (ns != null) sb.AppendLine("}");
        spc.AddSource(cls + ".g.cs", sb.ToString());
    }

    private static INamedTypeSymbol? Resolve(XName element, Compilation compilation)
    {
        var uri = element.NamespaceName;
        if (uri == Presentation)
            return DefaultNamespaces.Select(n => compilation.GetTypeByMetadataName(n + "." + element.LocalName))
                .FirstOrDefault(t => t != null);
        return uri.StartsWith("using:", StringComparison.Ordinal)
            ? compilation.GetTypeByMetadataName(uri.Substring(6) + "." + element.LocalName)
            : null;
    }

    // Templates and styles hold markup for later instances; their names are in other namescopes.
    private static bool IsTemplate(INamedTypeSymbol? type, string localName) =>
        type == null
            ? localName.EndsWith("Template", StringComparison.Ordinal) || localName == "Style"
            : DerivesFrom(type, "Microsoft.UI.Xaml.FrameworkTemplate") || DerivesFrom(type, "Microsoft.UI.Xaml.Style");

    // A plain Name attribute names the element where it is FrameworkElement.Name (not a property that hides it).
    private static string? RuntimeName(XElement e, INamedTypeSymbol? type)
    {
        var value = (string?)e.Attribute("Name");
        if (value == null || value.StartsWith("{", StringComparison.Ordinal)) return null;
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetMembers("Name").OfType<IPropertySymbol>().Any())
                return t.ToDisplayString() == "Microsoft.UI.Xaml.FrameworkElement" ? value : null;
        return null;
    }

    private static bool DerivesFrom(INamedTypeSymbol? type, string fullName)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.ToDisplayString() == fullName) return true;
        return false;
    }
}
