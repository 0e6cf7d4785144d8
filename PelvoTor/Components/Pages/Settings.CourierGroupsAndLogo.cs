/*
 * Edits courier groups on the settings page, working on the group held in editingGroup. Logo and
 * shipping-method changes are made in memory only. SaveCourierGroupAsync then either inserts the
 * group or copies its fields onto the tracked database row and replaces that row's schedules and
 * shipments. Both save and delete reload the list with LoadCourierGroupsAsync. Small static
 * helpers turn minutes of the day into "HH:mm" text and back, build a logo image source and give
 * Polish day-of-week labels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelvoTor.Configuration;
using PelvoTor.Data;
using PelvoTor.Services;
using BradeZo;
using InspigoERPConnector.Shared.Sellasist.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Components.Pages
{
    public partial class Settings
    {
        [Inject]
        private IJSRuntime JS { get; set; } = default!;

        [Inject]
        private BonusRateHistoryService RateHistoryService { get; set; } = default!;

        [Inject]
        private DemoSettings DemoSettings { get; set; } = default!;

        [Inject]
        private LicenseState LicenseState { get; set; } = default!;

        [Inject]
        private SellasistApiServer SellasistApi { get; set; } = default!;

        [Inject]
        private ApplicationDbContext DbContext { get; set; } = default!;

        private string saveMessage = string.Empty;
        private string testMessage = string.Empty;
        private string licenseMessage = string.Empty;
        private string statusesErrorMessage = string.Empty;
        private string statusSearchText = string.Empty;
        private List<SellasistStatus> availableStatuses = new();
        private List<SellasistPriceField> priceFields = new();
        private List<SellasistOrderField> orderFields = new();
        private List<SellasistProductField> productFields = new();
        private string countedStatusSearchText = string.Empty;
        private string newTransitionFrom = string.Empty;
        private string newTransitionTo = string.Empty;
        private string newNoteFilterText = string.Empty;
        private int lastCourierOrderRows = 25;
        private List<BonusRateHistory> rateHistory = new();
        private string rateSaveNote = "";
        private string waitPackSearch = string.Empty;
        private string orderDoneSearch = string.Empty;
        private string packDoneSearch = string.Empty;
        private string earlyFetchStatusSearchText = string.Empty;
        private string newGroupName = string.Empty;
        /// <summary>
        /// Keys are compared ignoring letter case, so names that differ only in case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> newSubgroupNames = new(StringComparer.OrdinalIgnoreCase);
        private List<CourierGroup> courierGroups = new();
        private List<SellasistShippingMethod> sellasistShipments = new();

        // ----- logo + shipments multi-select helpers -----

        private void ClearLogo()
        {
            // All three logo fields are cleared, including the legacy URL, so LogoSrc returns null
            // for this group afterwards.
            if (editingGroup == null) return;
            editingGroup.LogoData = null;
            editingGroup.LogoMimeType = null;
            editingGroup.LogoUrl = null;
            logoUploadError = null;
        }

        /// <summary>
        /// Stored bytes take priority over the legacy URL and are returned as a data URI. For
        /// example, three bytes with a null MIME type give "data:image/png;base64,…". An empty
        /// array falls through to the URL, and an empty URL gives null.
        /// </summary>
        private static string? LogoSrc(byte[]? data, string? mime, string? legacyUrl)
        {
            if (data != null && data.Length > 0)
            {
                var m = string.IsNullOrWhiteSpace(mime) ? "image/png" : mime;
                return $"data:{m};base64,{Convert.ToBase64String(data)}";
            }
            return string.IsNullOrEmpty(legacyUrl) ? null : legacyUrl;
        }

        /// <summary>
        /// Shipments are matched by SellasistShipmentId. Checking a method that is already linked,
        /// or unchecking one that is not, changes nothing, so the list never holds duplicates.
        /// </summary>
        private void ToggleShipmentForGroup(SellasistShippingMethod sm, bool isChecked)
        {
            if (editingGroup == null) return;
            var existing = editingGroup.Shipments
                .FirstOrDefault(s => s.SellasistShipmentId == sm.Id);
            if (isChecked && existing == null)
            {
                editingGroup.Shipments.Add(new CourierGroupShipment
                {
                    CourierGroupId = editingGroup.Id,
                    SellasistShipmentId = sm.Id,
                    SellasistShipmentTitle = sm.Title,
                });
            }
            else if (!isChecked && existing != null)
            {
                editingGroup.Shipments.Remove(existing);
            }
        }

        private async Task SaveCourierGroupAsync()
        {
            if (editingGroup == null) return;
            // A blank name makes the method return without saving or showing a message, and the
            // editor stays open.
            if (string.IsNullOrWhiteSpace(editingGroup.Name)) return;

            // An Id of 0 marks a group that has not been saved yet. Add tracks it together with
            // the schedules and shipments attached to it.
            if (editingGroup.Id == 0)
            {
                DbContext.CourierGroups.Add(editingGroup);
            }
            else
            {
                // FirstAsync throws if no row has this Id, for example after the group was deleted
                // elsewhere.
                var existing = await DbContext.CourierGroups
                    .Include(g => g.Schedules)
                    .Include(g => g.Shipments)
                    .FirstAsync(g => g.Id == editingGroup.Id);

                existing.Name = editingGroup.Name;
                existing.LogoUrl = editingGroup.LogoUrl;
                existing.LogoData = editingGroup.LogoData;
                existing.LogoMimeType = editingGroup.LogoMimeType;
                existing.IsActive = editingGroup.IsActive;
                existing.ShowForMinutesAfterPickup = editingGroup.ShowForMinutesAfterPickup;
                existing.SortOrder = editingGroup.SortOrder;

                // The old child rows are deleted and saved first. New child objects are then built
                // from the edited lists and tied to existing.Id, so only the fields copied here
                // carry over.
                DbContext.CourierGroupSchedules.RemoveRange(existing.Schedules);
                DbContext.CourierGroupShipments.RemoveRange(existing.Shipments);
                await DbContext.SaveChangesAsync();

                existing.Schedules = editingGroup.Schedules.Select(s => new CourierGroupSchedule
                {
                    CourierGroupId = existing.Id,
                    DayOfWeek = s.DayOfWeek,
                    IsActive = s.IsActive,
                    CutoffMinutes = s.CutoffMinutes,
                    PickupMinutes = s.PickupMinutes,
                }).ToList();

                existing.Shipments = editingGroup.Shipments.Select(s => new CourierGroupShipment
                {
                    CourierGroupId = existing.Id,
                    SellasistShipmentId = s.SellasistShipmentId,
                    SellasistShipmentTitle = s.SellasistShipmentTitle,
                }).ToList();
            }

            await DbContext.SaveChangesAsync();
            // Clearing editingGroup closes the editor before the list is reloaded from the
            // database.
            editingGroup = null;
            await LoadCourierGroupsAsync();
        }

        private async Task DeleteCourierGroupAsync(int id)
        {
            // An unknown id returns without error or reload.
            var group = await DbContext.CourierGroups.FirstOrDefaultAsync(x => x.Id == id);
            if (group == null) return;
            DbContext.CourierGroups.Remove(group);
            await DbContext.SaveChangesAsync();
            await LoadCourierGroupsAsync();
        }

        private static string MinutesToTimeStr(int m)
        {
            // Clamping keeps the result inside one day: 605 gives "10:05", 1500 gives "23:59" and
            // -5 gives "00:00".
            m = Math.Clamp(m, 0, 1439);
            return $"{m / 60:D2}:{m % 60:D2}";
        }

        private static int TimeStrToMinutes(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // "10:05" parses to 605. Blank or unparsable text gives 0, which is midnight. A bare
            // number such as "1" parses as one day and gives 1440, and no clamping happens here.
            return TimeSpan.TryParse(s, out var ts) ? (int)ts.TotalMinutes : 0;
        }

        private async Task ScrollTo(string id)
        {
            // Any JavaScript interop failure is swallowed, so scrolling is best-effort and never
            // breaks the page.
            try { await JS.InvokeVoidAsync("scrollToElementSmooth", id); } catch { }
        }

        /// <summary>
        /// 0 is Sunday, as in System.DayOfWeek numbering, and any value outside 0 to 6 gets the
        /// fallback "Day n" label.
        /// </summary>
        private static string DayOfWeekLabel(int dow) => dow switch
        {
            1 => "Poniedziałek",
            2 => "Wtorek",
            3 => "Środa",
            4 => "Czwartek",
            5 => "Piątek",
            6 => "Sobota",
            0 => "Niedziela",
            _ => $"Day {dow}"
        };
    }
}
