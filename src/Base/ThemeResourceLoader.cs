using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.Xml.Linq;

namespace IxveVio.Base;

public static class ThemeResourceLoader
{
    private static readonly XNamespace AvaloniaNs = "https://github.com/avaloniaui";
    private static readonly XNamespace XNs = "http://schemas.microsoft.com/winfx/2006/xaml";

    public static ResourceDictionary? Load(string path)
    {
        try
        {
            var uri = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            if (AvaloniaXamlLoader.Load(uri) is ResourceDictionary xamlDictionary)
                return xamlDictionary;
        }
        catch
        {
            // Fall back below for older/simple generated files.
        }

        try
        {
            return LoadContent(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    public static (string? ThemeId, string? DisplayName, string? Variant) ReadMetadata(string path)
    {
        try
        {
            return ReadMetadataContent(File.ReadAllText(path));
        }
        catch
        {
            return (null, null, null);
        }
    }

    public static (string? ThemeId, string? DisplayName, string? Variant) ReadMetadataContent(string content)
    {
        try
        {
            var root = XDocument.Parse(content).Root;
            if (root is null)
                return (null, null, null);

            return (
                ReadStringResource(root, ThemeManager.ThemeIdKey),
                ReadStringResource(root, ThemeManager.ThemeDisplayNameKey),
                ReadStringResource(root, ThemeManager.ThemeVariantKey));
        }
        catch
        {
            return (null, null, null);
        }
    }

    private static string? ReadStringResource(XElement root, string key)
    {
        return root.Elements()
            .FirstOrDefault(node => string.Equals(node.Name.LocalName, "String", StringComparison.OrdinalIgnoreCase)
                && string.Equals((string?)node.Attribute(XNs + "Key"), key, StringComparison.Ordinal))
            ?.Value?.Trim();
    }

    public static ResourceDictionary? LoadContent(string content)
    {
        try
        {
            var root = XDocument.Parse(content).Root;
            if (root is null)
                return null;

            var dictionary = new ResourceDictionary();
            foreach (var node in root.Elements())
            {
                var key = (string?)node.Attribute(XNs + "Key");
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                if (node.Name == AvaloniaNs + "SolidColorBrush")
                {
                    var color = (string?)node.Attribute("Color");
                    if (color is not null && Color.TryParse(color, out var parsedColor))
                        dictionary.Add(key, new SolidColorBrush(parsedColor));
                }
                else if (node.Name == XNs + "String")
                {
                    dictionary.Add(key, node.Value);
                }
            }

            return dictionary.Count > 0 ? dictionary : null;
        }
        catch
        {
            return null;
        }
    }
}
