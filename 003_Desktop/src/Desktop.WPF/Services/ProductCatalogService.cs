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
