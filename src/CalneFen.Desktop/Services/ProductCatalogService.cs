/*
 * Supplies the product price catalogue from one of three sources: a JSON cache file, a fresh
 * download, or the catalogue embedded in the assembly as a fallback. Each source goes through
 * Validate, which checks that every plan has an id, that no amount is negative, and that each
 * required plan group is present. A refresh only replaces the cache after the download validates,
 * and it writes through a temporary file. FindPlan looks a plan up by alternative ids and falls
 * back to the embedded catalogue. Each snapshot records where its catalogue came from and when.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

public enum ProductCatalogSource
{
    Fallback,
    Cache,
    Online,
}

/// <summary>
/// The price list: the catalogue JSON from the product server, kept as a cache in the app data folder,
/// with the catalogue shipped in the program as the fallback.
/// </summary>
public sealed class ProductCatalogService
{
    public static readonly Uri DefaultCatalogUri = new("https://api.calnorex.example/dokumentenpilot/catalog.json");
    /// <summary>
    /// Each inner array lists alternative ids for one plan. A catalogue is valid only if at least
    /// one id from every group matches, ignoring case.
    /// </summary>
    private static readonly string[][] RequiredPlans =
        [["term_2m", "2m"], ["term_6m", "6m"], ["term_12m", "12m"], ["lifetime"], ["rent_12m", "rent12"], ["rent_24m", "rent24"]];
    /// <summary>
    /// The same options read and write the cache. Case-insensitive names let JSON property casing
    /// vary.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// The embedded catalogue is parsed once, on first use. By Lazy's default, an exception thrown
    /// while loading it is cached and thrown again on every later access.
    /// </summary>
    private static readonly Lazy<ProductCatalog> Fallback = new(LoadFallback);
    private readonly Uri _catalogUri;
    private readonly string _cacheFile = Path.Combine(new AppPaths().CacheDirectory, "product-catalog.json");

    public ProductCatalogService()
        : this(DefaultCatalogUri)
    {
    }

    public ProductCatalogService(Uri catalogUri)
    {
        _catalogUri = catalogUri;
    }

    public ProductCatalogSnapshot LoadCachedOrFallback()
    {
        try
        {
            // Only the exception types listed below are caught, so any other error propagates.
            if (File.Exists(_cacheFile))
            {
                var cached = Validate(JsonSerializer.Deserialize<ProductCatalog>(File.ReadAllText(_cacheFile), JsonOptions));
                // The file's last write time is used as the load time.
                return new ProductCatalogSnapshot(cached, ProductCatalogSource.Cache, File.GetLastWriteTimeUtc(_cacheFile));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // A damaged cache is replaced by the next successful refresh.
        }

        // A fallback snapshot has no load time.
        return new ProductCatalogSnapshot(Fallback.Value, ProductCatalogSource.Fallback, null);
    }

    /// <summary>
    /// Network, timeout, size and validation errors propagate to the caller. The cache is only
    /// written after the catalogue validates.
    /// </summary>
    public async Task<ProductCatalogSnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var json = await client.GetStringAsync(_catalogUri, cancellationToken).ConfigureAwait(false);
        // The limit counts characters: more than 262,144 characters is rejected.
        if (json.Length > 256 * 1024) throw new InvalidDataException("Der Preiskatalog ist ungewöhnlich groß.");
        var catalog = Validate(JsonSerializer.Deserialize<ProductCatalog>(json, JsonOptions));

        Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile)!);
        var temporary = _cacheFile + ".tmp";
        // Writes the catalogue as parsed, not the raw text, so JSON properties without a matching
        // C# property are not kept.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(catalog, JsonOptions), cancellationToken).ConfigureAwait(false);
        // The move replaces the cache only after the temporary file has been written completely,
        // so a failed write leaves the old cache in place.
        File.Move(temporary, _cacheFile, overwrite: true);
        return new ProductCatalogSnapshot(catalog, ProductCatalogSource.Online, DateTime.UtcNow);
    }

    /// <summary>
    /// Example: FindPlan(c, "rent_12m", "rent12") tries both ids in c, then in the fallback, and
    /// returns an empty plan with zero prices if neither catalogue has them.
    /// </summary>
    public static ProductPlan FindPlan(ProductCatalog catalog, params string[] ids)
        => Find(catalog, ids) ?? Find(Fallback.Value, ids) ?? new ProductPlan();

    /// <summary>
    /// Uses German currency formatting: 1234.5 becomes "1.234,50 €".
    /// </summary>
    public static string FormatEuro(decimal amount)
        => amount.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));

    private static ProductPlan? Find(ProductCatalog catalog, string[] ids)
        => ids.Select(id => catalog.Plans.FirstOrDefault(plan => plan.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(plan => plan is not null);

    private static ProductCatalog Validate(ProductCatalog? catalog)
    {
        // Rejects a null catalogue, a null plan list, null entries and blank ids, so Find can
        // compare ids without null checks.
        if (catalog?.Plans is null || catalog.Plans.Any(plan => plan is null || string.IsNullOrWhiteSpace(plan.Id)))
        {
            throw new InvalidDataException("Der Preiskatalog enthält keine gültigen Tarife.");
        }

        if (catalog.Plans.Any(plan => plan.Price < 0 || plan.MonthlyPrice < 0 || plan.MinimumTotal < 0 || plan.MinimumMonths < 0))
        {
            throw new InvalidDataException("Der Preiskatalog enthält negative Preise.");
        }

        if (RequiredPlans.Any(ids => Find(catalog, ids) is null))
        {
            throw new InvalidDataException("Im Preiskatalog fehlen Tarife.");
        }

        return catalog;
    }

    private static ProductCatalog LoadFallback()
    {
        // This resource name must match the embedded file. If it is missing, loading throws
        // InvalidDataException.
        using var stream = typeof(ProductCatalogService).Assembly.GetManifestResourceStream("CalneFen.Desktop.Data.product-catalog.json")
            ?? throw new InvalidDataException("Der mitgelieferte Preiskatalog fehlt.");
        return Validate(JsonSerializer.Deserialize<ProductCatalog>(stream, JsonOptions));
    }
}

public sealed record ProductCatalogSnapshot(ProductCatalog Catalog, ProductCatalogSource Source, DateTime? LoadedUtc);

public sealed class ProductCatalog
{
    public DateTimeOffset? UpdatedAt { get; set; }
    public string Currency { get; set; } = "EUR";
    public List<ProductPlan> Plans { get; set; } = [];
}

public sealed class ProductPlan
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal MonthlyPrice { get; set; }
    public int MinimumMonths { get; set; }
    public decimal MinimumTotal { get; set; }
}
