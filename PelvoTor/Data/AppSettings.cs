using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelvoTor.Data
{
    /// <summary>
    /// Record equality compares the List&lt;string&gt; properties by reference, so two settings
    /// with identical list contents still compare unequal unless they share the same list
    /// instances.
    /// </summary>
    public record AppSettings
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// [Required] rejects empty strings by default, so a freshly constructed instance fails
        /// validation until the API key, panel name and license key are all set.
        /// </summary>
        [Required(ErrorMessage = "Klucz API jest wymagany")]
        public string SellasistApiKey { get; set; } = string.Empty;

        [Required(ErrorMessage = "Nazwa panelu jest wymagana")]
        public string SellasistPanelName { get; set; } = string.Empty;

        /// <summary>
        /// The range is checked only where DataAnnotations validation runs, not on assignment. The
        /// default of 50 lies inside it.
        /// </summary>
        [Range(1, 1000, ErrorMessage = "Liczba zapytań musi być między 1 a 1000")]
        public int SellasistApiCallsLimit { get; set; } = 50;
        
        [Required(ErrorMessage = "Klucz licencyjny jest wymagany")]
        public string LicenseKey { get; set; } = string.Empty; 
        /// <summary>
        /// Every collection starts as an empty list rather than null, so a new instance can be
        /// iterated or appended to without a null check.
        /// </summary>
        public List<string> CollectingFinishedStatuses { get; set; } = [];
        public List<string> PackingFinishedFromStatuses { get; set; } = [];
        public int DefaultCollectingTimeSeconds { get; set; } = 0;
        public int DefaultPackingTimeSeconds { get; set; } = 0;

        // Dodatkowe statusy do zliczania w metrykach "Rozpoczęto zbieranie" / "Rozpoczęto pakowanie"
        public List<string> CountedStatuses { get; set; } = [];

        // Konfigurowalne przejścia statusów dla średniego czasu
        public List<string> TimedTransitions { get; set; } = [];

        public bool NoteTrackingEnabled { get; set; } = false;
        
        // Notatki: tryb śledzenia — true = tylko notatki z ustawionym user_id,
        // false = wszystkie notatki pasujące do filtra.
        public bool NoteTrackingOnlyWithUserId { get; set; } = false;
       
        // Filtr notatek: tylko notatki zawierające jeden z wymienionych tekstów.
        public List<string> NoteFilterTexts { get; set; } = [];

        public bool ShowCourierStats { get; set; } = false;
        
        public bool ShowNormsAndBonuses { get; set; } = false;
        
        public int SimulatedOrdersMode { get; set; } = 2;
        
        public bool ShowOrderBacklog { get; set; } = false;

        public bool ShowProductStats { get; set; } = false;

        public int ProductGroupingMode { get; set; } = 1;

        // Statusy, dla których sync pobiera datę rzeczywistego odbioru przez kuriera
        public List<string> EarlyFetchPickupStatuses { get; set; } = [];

        // Statusy, dla których sync pobiera datę anulowania przez kuriera
        public List<string> EarlyFetchCancelStatuses { get; set; } = [];

        public bool ShowKioskMode { get; set; } = false;

        public bool CourierDeadlineFromSellasist { get; set; } = true;

        public int CourierOverdueDays { get; set; } = 3;

        public int TvCourierOrderRows { get; set; } = 25;

        public decimal NormaPickingZamH { get; set; } = 0;
        public decimal NormaPackingZamH { get; set; } = 0;
        public decimal PickingBonusPerOrder { get; set; } = 0;
        public decimal PickingBonusPerItem { get; set; } = 0;
        public decimal PickingBonusPerKg { get; set; } = 0;
        public decimal PackingBonusPerOrder { get; set; } = 0;
        public decimal PackingBonusPerItem { get; set; } = 0;
        public decimal PackingBonusPerKg { get; set; } = 0;
        /// <summary>
        /// When true, WeightUnit returns "pkt" instead of "kg".
        /// </summary>
        public bool PackerWorkloadEnabled { get; set; } = false;
        public int ProductMinutesPricesFieldId { get; set; } = 0;
        public string PackedByFieldName { get; set; } = string.Empty;
        public decimal DefaultProductMinutes { get; set; } = 4;
        public int ProductPointsAdditionalFieldId { get; set; } = 0;

        // Ukryte metryki na dashboardzie.
        public List<string> HiddenMetricKeys { get; set; } = [];

        // Lista metryk do TV w configu.
        public List<string> TvSlideOverrides { get; set; } = [];

        // Statusy zliczane jako "Paczki do pakowania" na dashboardzie packera.
        public List<string> WaitingToPackStatuses { get; set; } = [];

        // Statusy zakończonego pakowania
        public List<string> PackingDoneStatuses { get; set; } = [];

        public bool ProductGroupsEnabled { get; set; } = false;

        public bool ShowProductGroupsOnDashboard { get; set; } = false;

        public bool FetchProductSets { get; set; } = false;

        // Zbiory grup i subgrup magazynowych produktów
        public List<string> ProductGroups { get; set; } = [];
        public List<string> ProductSubgroups { get; set; } = [];

        public List<string> OrderDoneStatuses { get; set; } = [];
        
        /// <summary>Jednostka wagi na podstawie trybu systemu.</summary>
        [NotMapped]
        public string WeightUnit => PackerWorkloadEnabled ? "pkt" : "kg";
    }
}
