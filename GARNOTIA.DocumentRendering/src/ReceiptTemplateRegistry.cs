using SkiaSharp;
using GARNOTIA.DocumentRendering.Contracts;

namespace GARNOTIA.DocumentRendering;

/// <summary>
/// One receipt layout, identified by its id and version, that renders a document into a PDF.
/// </summary>
public interface IReceiptTemplate
{
    string Id { get; }

    int Version { get; }

    ReceiptTemplateClass TemplateClass { get; }

    void Render(ReceiptDocument document, SKDocument pdf, ReceiptRenderOptions options);

    /// <summary>
    /// The page width this template is printed on. Null keeps the caller's width.
    /// </summary>
    float? PreferredPageWidthPoints => null;
}

public sealed class ReceiptRenderingException : InvalidOperationException
{
    public ReceiptRenderingException(string message) : base(message)
    {
    }
}

public sealed class ReceiptTemplateRegistry
{
    private static readonly IReadOnlyDictionary<ReceiptTemplateClass, string> DefaultTemplateIds =
        new Dictionary<ReceiptTemplateClass, string>
        {
            [ReceiptTemplateClass.ThermalReceipt] = "thermal-v1",
            [ReceiptTemplateClass.A4Receipt] = "a4-v1",
        };

    private readonly IReadOnlyDictionary<string, IReceiptTemplate> _templates;

    public ReceiptTemplateRegistry(IEnumerable<IReceiptTemplate>? templates = null)
    {
        // Built-in templates are listed first; an extra template cannot replace one with the same
        // id and version, because duplicates throw.
        var all = new List<IReceiptTemplate>
        {
            new ThermalReceiptV1Template(),
            new ThermalFiscalReceiptV1Template(),
            new A4ReceiptV1Template(),
            new A4FiscalReceiptV1Template(),
        };

        if (templates is not null)
        {
            all.AddRange(templates);
        }

        // The keys compare without regard to case, so "Thermal-V1" version 1 collides with
        // "thermal-v1" version 1.
        var duplicate = all.GroupBy(template => Key(template.Id, template.Version), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new ReceiptRenderingException(
                $"Receipt template '{duplicate.First().Id}' version {duplicate.First().Version} is registered more than once.");
        }

        _templates = all.ToDictionary(
            template => Key(template.Id, template.Version),
            StringComparer.OrdinalIgnoreCase);
    }

    public IReceiptTemplate Resolve(ReceiptTemplateReference template)
    {
        // A null reference resolves to the thermal version-one reference; a named template is
        // never substituted and throws if it is not registered.
        template ??= ReceiptTemplateReference.ThermalV1;
        if (!_templates.TryGetValue(Key(template.Id, template.Version), out var result))
        {
            throw new ReceiptRenderingException(
                $"Receipt template '{template.Id}' version {template.Version} is not registered.");
        }

        return result;
    }

    /// <summary>
    /// The template a class serves when a caller names the class but not the template. A class
    /// with a declared default id gets the newest version of that id; otherwise, or when that id
    /// is not registered, the newest registered template of the class wins.
    /// </summary>
    public ReceiptTemplateReference ResolveDefault(ReceiptTemplateClass templateClass)
    {
        var candidates = _templates.Values.Where(value => value.TemplateClass == templateClass).ToList();

        IReceiptTemplate? chosen = null;
        if (DefaultTemplateIds.TryGetValue(templateClass, out var declaredId))
        {
            chosen = candidates
                .Where(value => string.Equals(value.Id, declaredId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(value => value.Version)
                .FirstOrDefault();
        }

        // Ties on version are broken by id, so the choice does not depend on the order of
        // registration.
        chosen ??= candidates
            .OrderByDescending(value => value.Version)
            .ThenBy(value => value.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()
            ?? throw new ReceiptRenderingException(
                $"No receipt template is registered for class '{templateClass}'.");

        return new ReceiptTemplateReference { Id = chosen.Id, Version = chosen.Version };
    }

    /// <summary>
    /// The id and version form one key joined by a colon, for example "a4-v1:1".
    /// </summary>
    private static string Key(string id, int version) => $"{id}:{version}";
}
