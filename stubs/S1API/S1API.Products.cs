// Stand-in for S1API's product namespace (S1API.Products): discovered products, product items
// and packaging, as wrappers over the game's product objects (Il2CppScheduleOne.Product).
using System.Linq;
using S1API.Items;
using GameManager = Il2CppScheduleOne.Product.ProductManager;
using GamePackaging = Il2CppScheduleOne.Product.Packaging.PackagingDefinition;
using GameProduct = Il2CppScheduleOne.Product.ProductDefinition;
using GameProductItem = Il2CppScheduleOne.Product.ProductItemInstance;

namespace S1API.Products;

/// <summary>The products the player has discovered.</summary>
public static class ProductManager
{
    public static ProductDefinition[] DiscoveredProducts =>
        GameManager.DiscoveredProducts?.Where(product => product != null)
            .Select(product => new ProductDefinition(product)).ToArray()
        ?? System.Array.Empty<ProductDefinition>();
}

/// <summary>A product: the game's product definition, wrapped.</summary>
public class ProductDefinition
{
    private readonly GameProduct _product;

    internal ProductDefinition(GameProduct product)
    {
        _product = product;
    }

    public string ID => _product.ID;

    public string Name => _product.Name;

    /// <summary>The asking price per unit.</summary>
    public float Price => _product.Price;

    /// <summary>The product's main drug type.</summary>
    public Il2CppScheduleOne.Product.EDrugType PrimaryDrugType => _product.DrugType;
}

/// <summary>A packaging: the game's packaging definition, wrapped.</summary>
public class PackagingDefinition
{
    private readonly GamePackaging _packaging;

    internal PackagingDefinition(GamePackaging packaging)
    {
        _packaging = packaging;
    }

    public string ID => _packaging.ID;

    /// <summary>How many units one package holds.</summary>
    public int Quantity => _packaging.Quantity;
}

/// <summary>An item that is a product: the game's product item, wrapped.</summary>
public class ProductInstance : ItemInstance
{
    private readonly GameProductItem _product;

    internal ProductInstance(GameProductItem product)
        : base(product)
    {
        _product = product;
    }

    public bool IsPackaged => _product.AppliedPackaging != null;

    /// <summary>The packaging the product is in, or null when loose.</summary>
    public PackagingDefinition? AppliedPackaging =>
        _product.AppliedPackaging == null ? null : new PackagingDefinition(_product.AppliedPackaging);

    public ProductDefinition Definition => new(_product.Definition.TryCast<GameProduct>()!);

    public Il2CppScheduleOne.ItemFramework.EQuality Quality => _product.Quality;
}
