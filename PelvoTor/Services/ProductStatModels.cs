using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvoTor.Services
{
    /// <summary>
    /// Estatísticas agregadas de um produto.
    /// </summary>
    public sealed class ProductStat
    {
        public string Key { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? SampleSku { get; set; }
        public string? SampleEan { get; set; }
        public string? SampleLocation { get; set; }
        public int OrderCount { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalWeight { get; set; }
        /// <summary>
        /// These three are nullable, so a missing value stays null and is never confused with zero.
        /// </summary>
        public decimal? AvgUnitPrice { get; set; }
        public decimal? PrevQuantity { get; set; }
        public decimal? TrendPercent { get; set; }
    }

    public sealed class TodayPickupSummary
    {
        public int OrderCount { get; set; }
        /// <summary>Quantas dessas encomendas têm todas as linhas marcadas como recolhidas.</summary>
        public int CollectedCount { get; set; }
        public int DistinctProductCount { get; set; }
        public decimal TotalItems { get; set; }
        public decimal TotalWeight { get; set; }
        public DateTime WindowStart { get; set; }
        public DateTime WindowEnd { get; set; }
        /// <summary>
        /// Initialized empty so callers can add without a null check, unless the setter is given
        /// null.
        /// </summary>
        public List<ProductStat> Products { get; set; } = new();
    }

    public sealed class ProductGroupPendingResult
    {
        /// <summary>Nº de encomendas distintas (flattened) entre todos os produtos agregados.</summary>
        public int TotalOrderCount { get; set; }

        public List<ProductGroupPending> Groups { get; set; } = new();
    }

    /// <summary>
    /// Agregação de produtos por grupo, com linha à parte para os produtos sem grupo.
    /// </summary>
    public sealed class ProductGroupPending
    {
        public string Group { get; set; } = "";
        public decimal TotalQuantity { get; set; }
        public int DistinctProductCount { get; set; }
        public int LineCount { get; set; }
        public int OrderCount { get; set; }
        /// <summary>
        /// May contain an unnamed entry alongside named ones; HasSubgroups ignores it, so a group
        /// holding only that entry reports false.
        /// </summary>
        public List<ProductSubgroupPending> Subgroups { get; set; } = new();
        /// <summary>
        /// True for both null and empty Group, and since Group starts as "", a new instance counts
        /// as the ungrouped row until a name is assigned.
        /// </summary>
        public bool IsUngrouped => string.IsNullOrEmpty(Group);

        /// <summary>True se este grupo tem pelo menos um subgrupo NOMEADO (não só o 'Sem subgrupo').</summary>
        public bool HasSubgroups => Subgroups.Any(s => !s.IsUngrouped);
    }

    /// <summary>
    /// Agregação de produtos por subgrupo dentro de um grupo, com linha à parte para os
    /// produtos sem subgrupo (na verdade ainda com Grupo preenchido — só Subgrupo vazio).
    /// </summary>
    public sealed class ProductSubgroupPending
    {
        public string Subgroup { get; set; } = "";
        public decimal TotalQuantity { get; set; }
        public int DistinctProductCount { get; set; }
        public int LineCount { get; set; }
        public int OrderCount { get; set; }
        /// <summary>
        /// Null and empty Subgroup are treated alike, and the "" default makes a new instance the
        /// unnamed subgroup row.
        /// </summary>
        public bool IsUngrouped => string.IsNullOrEmpty(Subgroup);
    }

    /// <summary>
    /// Grupo de produtos partilhando a mesma localização textual.
    /// </summary>
    public sealed class LocationGroup
    {
        public string Location { get; set; } = "";
        public int DistinctProductCount { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalWeight { get; set; }
        public List<ProductStat> Products { get; set; } = new();
    }
}
